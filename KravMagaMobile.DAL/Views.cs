// Entity classes of the views of db/schema.sql; a view's key is its row id with LANG or USERTYPE.
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace KravMagaMobile.DAL
{
    /// <summary>
    /// The key is the pair ID and USERTYPE, so the same ID may appear once for each user type; if
    /// the view ever returned two rows with the same pair, EF's identity map would give both rows
    /// as one entity.
    /// </summary>
    public class v_users
    {
        /// <summary>
        /// Column Order is required on every part of a composite key given by attributes, and EF
        /// throws while building the model without it.
        /// </summary>
        [Key, Column(Order = 0), DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int ID { get; set; }
        [Key, Column(Order = 1)]
        public string USERTYPE { get; set; }
        public string USERNAME { get; set; }
        public string PASSWORD { get; set; }
        public string F_NAME { get; set; }
        public string L_NAME { get; set; }
        public string EMAIL { get; set; }
        /// <summary>
        /// COUNTRY, ROLE and OK_DOWNLOAD are non-nullable ints, so a NULL in any of these view
        /// columns makes EF throw while materializing the row.
        /// </summary>
        public int COUNTRY { get; set; }
        public int ROLE { get; set; }
        public int OK_DOWNLOAD { get; set; }
        public string DEV_ID { get; set; }
        public string PROFILE_PIC { get; set; }
        public string DEFAULT_EMAIL { get; set; }
    }

    public class v_countries
    {
        [Key, Column(Order = 0), DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int ID { get; set; }
        /// <summary>
        /// LANG is part of the key, so the view may hold one row per language for each ID, and a
        /// query that doesn't filter on LANG returns each ID several times.
        /// </summary>
        [Key, Column(Order = 1), DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int LANG { get; set; }
        public int LAND_ID { get; set; }
        public string NAME { get; set; }
        public string ABV { get; set; }
        public string FILE_NAME { get; set; }
    }

    public class v_centerscountries
    {
        [Key, Column(Order = 0), DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int ID { get; set; }
        /// <summary>
        /// As in v_countries, ID and LANG together identify a row, and the int columns below cannot
        /// take NULL from the view.
        /// </summary>
        [Key, Column(Order = 1), DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int LANG { get; set; }
        public string NAME { get; set; }
        public string ADDRESS { get; set; }
        public int COUNTRY { get; set; }
        public int LAND_ID { get; set; }
        public string COUNTRY_NAME { get; set; }
        public string ABV { get; set; }
        public string FILE_NAME { get; set; }
    }

    public class v_test_levels
    {
        [Key, Column(Order = 0), DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int ID { get; set; }
        /// <summary>
        /// Rows are keyed by ID and LANG, so loading every language of one level gives as many
        /// entities as there are languages.
        /// </summary>
        [Key, Column(Order = 1), DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int LANG { get; set; }
        public int TEST_ID { get; set; }
        public int SORT { get; set; }
        public string CODE { get; set; }
        /// <summary>
        /// RATE is a float, so EF maps it to a single-precision store type.
        /// </summary>
        public float RATE { get; set; }
        public string NAME { get; set; }
        public string DESCRIPTION { get; set; }
    }

    public class v_level_fails
    {
        /// <summary>
        /// Key is ID with LANG, like the other language views; TEST_LEVEL_ID, TEST_ID and SORT are
        /// non-nullable and throw on NULL.
        /// </summary>
        [Key, Column(Order = 0), DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int ID { get; set; }
        [Key, Column(Order = 1), DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int LANG { get; set; }
        public int TEST_LEVEL_ID { get; set; }
        public int TEST_ID { get; set; }
        public int SORT { get; set; }
        public string NAME { get; set; }
    }
}
