// Code-first EF6 context over the MariaDB schema in db/schema.sql (no EDMX here).
using System.Data.Entity;
using System.Data.Entity.ModelConfiguration.Conventions;

namespace KravMagaMobile.DAL
{
    /// <summary>
    /// Each DbSet maps to the table or view whose name equals the entity type's name, because
    /// OnModelCreating turns off pluralization; queries reach the database only through these sets.
    /// </summary>
    public class KravMagaEntities : DbContext
    {
        static KravMagaEntities()
        {
            // A null initializer stops EF from creating, migrating or checking the database on
            // first use, so the tables and views must already match these entity classes or
            // queries fail at run time.
            Database.SetInitializer<KravMagaEntities>(null);
        }

        /// <summary>
        /// The "name=" form makes EF require a connection string of exactly this name in the
        /// configuration file and throw if it is missing, instead of falling back to a database
        /// named by convention.
        /// </summary>
        public KravMagaEntities() : base("name=KravMagaEntities")
        {
        }

        public virtual DbSet<km_notification> km_notification { get; set; }
        public virtual DbSet<km_firebase_data> km_firebase_data { get; set; }
        public virtual DbSet<km_test_student> km_test_student { get; set; }
        public virtual DbSet<km_test_student_results> km_test_student_results { get; set; }
        public virtual DbSet<km_test_levels> km_test_levels { get; set; }
        public virtual DbSet<km_instructors> km_instructors { get; set; }
        public virtual DbSet<km_levels> km_levels { get; set; }
        public virtual DbSet<km_tests> km_tests { get; set; }
        public virtual DbSet<km_test_statuses> km_test_statuses { get; set; }
        public virtual DbSet<km_test_instructor> km_test_instructor { get; set; }
        public virtual DbSet<km_test_data> km_test_data { get; set; }
        public virtual DbSet<km_test_level_data> km_test_level_data { get; set; }
        public virtual DbSet<km_test_level_fails> km_test_level_fails { get; set; }
        public virtual DbSet<km_test_level_fail_data> km_test_level_fail_data { get; set; }
        public virtual DbSet<km_managers> km_managers { get; set; }
        public virtual DbSet<km_students> km_students { get; set; }
        public virtual DbSet<km_file_upload> km_file_upload { get; set; }
        public virtual DbSet<km_payment> km_payment { get; set; }
        public virtual DbSet<km_groups> km_groups { get; set; }
        public virtual DbSet<km_group_students> km_group_students { get; set; }
        public virtual DbSet<km_attendance> km_attendance { get; set; }
        /// <summary>
        /// The v_ sets are backed by views, so their entity types declare composite keys by hand
        /// and the views must exist before the first query.
        /// </summary>
        public virtual DbSet<v_countries> v_countries { get; set; }
        public virtual DbSet<v_users> v_users { get; set; }
        public virtual DbSet<v_centerscountries> v_centerscountries { get; set; }
        public virtual DbSet<v_test_levels> v_test_levels { get; set; }
        public virtual DbSet<v_level_fails> v_level_fails { get; set; }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Without this, EF would pluralize type names into table names, for example
            // km_test_student would be looked up as km_test_students and no longer match the
            // schema.
            modelBuilder.Conventions.Remove<PluralizingTableNameConvention>();
        }
    }
}
