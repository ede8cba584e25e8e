// Entity classes of KravMagaEntities: one per table of db/schema.sql, names and types as the code uses them.
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace KravMagaMobile.DAL
{
    /// <summary>
    /// The columns both user tables share, so UsersService.Update can change an instructor or a
    /// manager through one Action.
    /// </summary>
    public interface IKmUser
    {
        string DEV_ID { get; set; }
        string PROFILE_PIC { get; set; }
        string DEFAULT_EMAIL { get; set; }
        bool IS_DEFAULT_EMAIL_ENABLE { get; set; }
    }

    /// <summary>
    /// The row that UserStore.Row returns for any user type other than "Manager"; it implements
    /// IKmUser for the device, profile-picture and default-email updates.
    /// </summary>
    public class km_instructors : IKmUser
    {
        public int ID { get; set; }
        public string DEV_ID { get; set; }
        public string F_NAME { get; set; }
        public string L_NAME { get; set; }
        public sbyte P_ID_TYPE { get; set; }
        public string P_ID { get; set; }
        public DateTime? DOB { get; set; }
        public string TEL1 { get; set; }
        public string TEL2 { get; set; }
        public string EMAIL { get; set; }
        public string ADDRESS { get; set; }
        public int COUNTRY { get; set; }
        public int LEVEL { get; set; }
        public string COMMENT { get; set; }
        public string USERNAME { get; set; }
        public string PASSWORD { get; set; }
        public bool IS_TESTER { get; set; }
        public bool IS_STUDENT { get; set; }
        public string LATITUDE { get; set; }
        public string LONGITUDE { get; set; }
        public int OK_DOWNLOAD { get; set; }
        public int DELETE_ALL { get; set; }
        public DateTime LASTUPD { get; set; }
        public int BAN { get; set; }
        public string PROFILE_PIC { get; set; }
        public string DEFAULT_EMAIL { get; set; }
        /// <summary>
        /// Read together with DEFAULT_EMAIL: the address counts only while this flag is true.
        /// </summary>
        public bool IS_DEFAULT_EMAIL_ENABLE { get; set; }
    }

    /// <summary>
    /// The row that UserStore.Row returns for the "Manager" type.
    /// </summary>
    public class km_managers : IKmUser
    {
        public int ID { get; set; }
        public int INST_ID { get; set; }
        public string F_NAME { get; set; }
        public string L_NAME { get; set; }
        public string EMAIL { get; set; }
        public string USERNAME { get; set; }
        public string PASSWORD { get; set; }
        public int COUNTRY { get; set; }
        public int ROLE { get; set; }
        /// <summary>
        /// When true, CanAccess allows every center and GetCountriesByInstructor returns every
        /// country.
        /// </summary>
        public bool IS_GIT { get; set; }
        public string DEV_ID { get; set; }
        public string PROFILE_PIC { get; set; }
        public string DEFAULT_EMAIL { get; set; }
        public bool IS_DEFAULT_EMAIL_ENABLE { get; set; }
    }

    /// <summary>
    /// Student rows, added by AddStudent and mapped to the DTO by StudentDTO.From.
    /// </summary>
    public class km_students
    {
        public int ID { get; set; }
        public string F_NAME { get; set; }
        public string L_NAME { get; set; }
        public sbyte P_ID_TYPE { get; set; }
        public string P_ID { get; set; }
        public DateTime? DOB { get; set; }
        public string TEL1 { get; set; }
        public string TEL2 { get; set; }
        public string EMAIL { get; set; }
        public string ADDRESS { get; set; }
        public int COUNTRY { get; set; }
        public int LEVEL { get; set; }
        public string COMMENT { get; set; }
        public int DIRECT_ID { get; set; }
        /// <summary>
        /// AddStudent stamps this column with the server's local time.
        /// </summary>
        public DateTime LAST_UPD { get; set; }
        public bool MAIL_SIGN { get; set; }
        public string INST_NAME { get; set; }
        public string INST_EMAIL { get; set; }
        public string MY_KEY { get; set; }
        public string KEY_BY { get; set; }
        /// <summary>
        /// Null when the student was added without a positive instructor id. Rows with null never
        /// match an instructor filter.
        /// </summary>
        public int? INSTRUCTOR_ID { get; set; }
        /// <summary>
        /// Nullable; StudentDTO.From treats null as false.
        /// </summary>
        public bool? DEFAULT_EMAIL { get; set; }
    }

    public class km_levels
    {
        public int ID { get; set; }
        public string NAME { get; set; }
        public string CODE { get; set; }
        /// <summary>
        /// GetLevels sorts levels by this value.
        /// </summary>
        public int? LVLORDER { get; set; }
    }

    /// <summary>
    /// The table that km_tests.STATUS points to through its navigation property.
    /// </summary>
    public class km_test_statuses
    {
        public int ID { get; set; }
        public string NAME { get; set; }
        public string FILE_NAME { get; set; }
    }

    /// <summary>
    /// Test rows. NAME and DESCRIPTION are the fallback when a language has no km_test_data row,
    /// and CENTER drives the access checks.
    /// </summary>
    public class km_tests
    {
        public int ID { get; set; }
        public string NAME { get; set; }
        public string DESCRIPTION { get; set; }
        public int CENTER { get; set; }
        public string UID { get; set; }
        public DateTime TEST_DATE { get; set; }
        public int STATUS { get; set; }
        public string FREE_TEXT { get; set; }
        public bool IS_TEMP { get; set; }
        public string DEV_ID { get; set; }
        /// <summary>
        /// Set by MoveToArchive. Listing by center skips rows where it is true, as it does for
        /// IS_TEMP.
        /// </summary>
        public bool IS_ARCH { get; set; }
        public int PROD_ID { get; set; }
        public sbyte CLS { get; set; }
        public bool IS_DEMO { get; set; }
        public bool PROTECTED { get; set; }
        public DateTime? DATE_CREATED { get; set; }
        /// <summary>
        /// Names STATUS as the foreign key column for the navigation to km_test_statuses.
        /// </summary>
        [ForeignKey("STATUS")]
        public virtual km_test_statuses km_test_statuses { get; set; }
    }

    /// <summary>
    /// Per-language texts of a test, looked up by TEST_ID and LANG; the first match is used.
    /// </summary>
    public class km_test_data
    {
        public int ID { get; set; }
        public int TEST_ID { get; set; }
        public int LANG { get; set; }
        public string NAME { get; set; }
        public string DESCRIPTION { get; set; }
    }

    /// <summary>
    /// Links an instructor to a test. Find accepts such a link even when the country check fails,
    /// and ToTest takes InstructorId from the first link.
    /// </summary>
    public class km_test_instructor
    {
        public int ID { get; set; }
        public int TEST_ID { get; set; }
        public int CENTER { get; set; }
        public int INSTRUCTOR_ID { get; set; }
        /// <summary>
        /// Names INSTRUCTOR_ID as the foreign key column for the navigation to km_instructors.
        /// </summary>
        [ForeignKey("INSTRUCTOR_ID")]
        public virtual km_instructors km_instructors { get; set; }
    }

    /// <summary>
    /// Levels of a test. GetTestResults loads them by TEST_ID and matches them to results by ID to
    /// read CODE, NAME and RATE.
    /// </summary>
    public class km_test_levels
    {
        public int ID { get; set; }
        public int TEST_ID { get; set; }
        public int? TEMPLATE_ID { get; set; }
        public string NAME { get; set; }
        public string DESCRIPTION { get; set; }
        public bool STATUS { get; set; }
        public string CODE { get; set; }
        /// <summary>
        /// Copied into LevelResult.Rate.
        /// </summary>
        public float RATE { get; set; }
        public string HEAD { get; set; }
        public int PROD_ID { get; set; }
        public bool IS_NEW { get; set; }
        public int SORT { get; set; }
    }

    public class km_test_level_data
    {
        public int ID { get; set; }
        public int TEST_LEVEL_ID { get; set; }
        public int LANG { get; set; }
        public string NAME { get; set; }
        public string DESCRIPTION { get; set; }
    }

    public class km_test_level_fails
    {
        public int ID { get; set; }
        public int TEST_LEVEL_ID { get; set; }
        public int? TEMPLATE_ID { get; set; }
        public string NAME { get; set; }
        public int SORT { get; set; }
    }

    public class km_test_level_fail_data
    {
        public int ID { get; set; }
        public int TEST_LEVEL_FAIL_ID { get; set; }
        public int LANG { get; set; }
        public string NAME { get; set; }
    }

    /// <summary>
    /// One row per student of a test, inserted or updated by AddUpdateStudent.
    /// </summary>
    public class km_test_student
    {
        public int ID { get; set; }
        public int TEST_ID { get; set; }
        public int STUDENT_ID { get; set; }
        /// <summary>
        /// AddUpdateStudent writes 1 for present and 0 otherwise. Reading treats only exactly 1 as
        /// present, so any other stored value reads as absent.
        /// </summary>
        public int PRESENT { get; set; }
        public int SHIRT_NUM { get; set; }
        public string INST_NAME { get; set; }
        public string INST_EMAIL { get; set; }
        public bool SENT_EMAIL { get; set; }
        public bool FAIL { get; set; }
        public string FREE_TEXT { get; set; }
        /// <summary>
        /// Names STUDENT_ID as the foreign key column for the navigation to km_students.
        /// GetTestResults copes with the navigation being null.
        /// </summary>
        [ForeignKey("STUDENT_ID")]
        public virtual km_students km_students { get; set; }
    }

    /// <summary>
    /// Result rows of a test. TEST_STUDENT_ID points to km_test_student.ID, not to the student's
    /// id.
    /// </summary>
    public class km_test_student_results
    {
        public int ID { get; set; }
        /// <summary>
        /// Repeats the test id, so all results of a test can be selected without a join.
        /// </summary>
        public int TEST_ID { get; set; }
        public int TEST_STUDENT_ID { get; set; }
        public int TEST_LEVEL_ID { get; set; }
        /// <summary>
        /// Non-nullable, so every result row carries a value here.
        /// </summary>
        public int TEST_LEVEL_FAIL_ID { get; set; }
        public string FREE_TEXT { get; set; }
        public bool PASSED { get; set; }
        public bool LOCKED { get; set; }
        public bool FAIL { get; set; }
        [ForeignKey("TEST_LEVEL_ID")]
        public virtual km_test_levels km_test_levels { get; set; }
    }

    /// <summary>
    /// Uploads attached to a result through RESULT_ID. GetTestResults returns their FILE_URL
    /// values.
    /// </summary>
    public class km_file_upload
    {
        public int ID { get; set; }
        public int RESULT_ID { get; set; }
        public string FILE_URL { get; set; }
        public string FILE_TYPE { get; set; }
    }

    public class km_payment
    {
        public int ID { get; set; }
        public string email { get; set; }
        public string firstname { get; set; }
        public string lastname { get; set; }
        public string amount { get; set; }
        public string currency { get; set; }
        public string orderid { get; set; }
        public int paymentstatus { get; set; }
        public DateTime paymentdate { get; set; }
    }

    /// <summary>
    /// Written by SaveNotification, which never sets IS_SENT, so new rows get false.
    /// </summary>
    public class km_notification
    {
        public int ID { get; set; }
        public int? UserId { get; set; }
        public string UserType { get; set; }
        public string Message { get; set; }
        public DateTime? PublishedOn { get; set; }
        public bool IS_SENT { get; set; }
    }

    /// <summary>
    /// Device ids for push messages. SaveFirebaseId keeps one row per pair of UserId and UserType.
    /// </summary>
    public class km_firebase_data
    {
        public int ID { get; set; }
        public int? UserId { get; set; }
        public string UserType { get; set; }
        public string DeviceId { get; set; }
    }

    /// <summary>
    /// Groups; INSTRUCTOR_ID limits the listings and the student lookup to the owning instructor.
    /// </summary>
    public class km_groups
    {
        public int ID { get; set; }
        public string GROUP_NAME { get; set; }
        public string DESCRIPTION { get; set; }
        public int INSTRUCTOR_ID { get; set; }
    }

    /// <summary>
    /// Membership rows. Nothing here prevents duplicates; SetMembers only removes duplicates within
    /// one call.
    /// </summary>
    public class km_group_students
    {
        public int ID { get; set; }
        public int GROUP_ID { get; set; }
        public int STUDENT_ID { get; set; }
    }

    /// <summary>
    /// One row per student per CreateAttendance call, all sharing the call's ATTENDANCE_DATE.
    /// </summary>
    public class km_attendance
    {
        public int ID { get; set; }
        public int GROUP_ID { get; set; }
        public int INSTRUCTOR_ID { get; set; }
        public int STUDENT_ID { get; set; }
        public bool IS_PRESENT { get; set; }
        public DateTime ATTENDANCE_DATE { get; set; }
    }
}
