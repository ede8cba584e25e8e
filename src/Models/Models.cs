/*
 * Defines the data shapes the API reads and returns. Centers, Country, Instructor, Level, Status,
 * Student, Tests and Test_Student each have a parameterless constructor that leaves every property
 * at its default. Each of these also has a constructor that copies columns from a DAL entity or
 * view row into properties of matching or mapped names. The remaining classes are plain property
 * bags for requests and responses with no mapping logic.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Web;
using KravMagaMobile.BLL.Models;
using KravMagaMobile.DAL;

namespace KravMagaMobile.Models
{
    /// <summary>
    /// A center as read from the v_centerscountries view, with its country nested in km_countries.
    /// </summary>
    public class Centers
    {
        public int ID { get; set; }
        public int COUNTRY { get; set; }
        public string NAME { get; set; }
        public string ADDRESS { get; set; }
        public Country km_countries { get; set; }
        public Centers()
        {

        }
        /// <summary>
        /// One view row carries both center and country columns, so the same row also builds the
        /// nested Country.
        /// </summary>
        public Centers(v_centerscountries C)
        {
            ID = C.ID;
            COUNTRY = C.COUNTRY;
            NAME = C.NAME;
            ADDRESS = C.ADDRESS;
            km_countries = new Country(C);
        }
    }
    /// <summary>
    /// Holds a group id and the ids of its students.
    /// </summary>
    public class Group
    {
        public int ID { get; set; }
        public int GroupName { get; set; }
        public List<int> StudentIds { get; set; }
    }
    public class Country
    {
        public int ID { get; set; }
        public int LAND_ID { get; set; }
        public string NAME { get; set; }
        public string ABV { get; set; }
        public string FILE_NAME { get; set; }


        public Country()
        {

        }
        /// <summary>
        /// Takes the row's COUNTRY as its ID and COUNTRY_NAME as its NAME, because the row's own ID
        /// and NAME belong to the center.
        /// </summary>
        public Country(v_centerscountries C)
        {
            ID = C.COUNTRY;
            LAND_ID = C.LAND_ID;
            NAME = C.COUNTRY_NAME;
            ABV = C.ABV;
            FILE_NAME = C.FILE_NAME;
        }
    }
    /// <summary>
    /// Instructor record mirroring the km_instructors columns one to one.
    /// </summary>
    public class Instructor
    {
        public int ID { get; set; }
        public string DEV_ID { get; set; }
        public string F_NAME { get; set; }
        public string L_NAME { get; set; }
        public sbyte P_ID_TYPE { get; set; }
        public string P_ID { get; set; }
        /// <summary>
        /// Nullable, so a missing birth date stays null rather than becoming DateTime.MinValue.
        /// </summary>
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
        public Instructor()
        {

        }
        /// <summary>
        /// Copies each of the 24 properties above from the entity column of the same name.
        /// </summary>
        public Instructor(km_instructors I)
        {
            ID = I.ID;
            DEV_ID = I.DEV_ID;
            F_NAME = I.F_NAME;
            L_NAME = I.L_NAME;
            P_ID_TYPE = I.P_ID_TYPE;
            P_ID = I.P_ID;
            DOB = I.DOB;
            TEL1 = I.TEL1;
            TEL2 = I.TEL2;
            EMAIL = I.EMAIL;
            ADDRESS = I.ADDRESS;
            COUNTRY = I.COUNTRY;
            LEVEL = I.LEVEL;
            COMMENT = I.COMMENT;
            USERNAME = I.USERNAME;
            PASSWORD = I.PASSWORD;
            IS_TESTER = I.IS_TESTER;
            IS_STUDENT = I.IS_STUDENT;
            LATITUDE = I.LATITUDE;
            LONGITUDE = I.LONGITUDE;
            OK_DOWNLOAD = I.OK_DOWNLOAD;
            DELETE_ALL = I.DELETE_ALL;
            LASTUPD = I.LASTUPD;
            BAN = I.BAN;
        }
    }

    /// <summary>
    /// A single row from km_levels; LVLORDER is nullable, so a level may have no order value.
    /// </summary>
    public class Level
    {
        public int ID { get; set; }
        public string NAME { get; set; }
        public string CODE { get; set; }
        public int? LVLORDER { get; set; }
        public Level()
        {

        }
        public Level(km_levels L)
        {
            ID = L.ID;
            NAME = L.NAME;
            CODE = L.CODE;
            LVLORDER = L.LVLORDER;
        }
    }

    /// <summary>
    /// Pricing and store data for a level, keyed by LEVELID; no constructor maps it from an entity.
    /// </summary>
    public class Levels
    {
        public int LEVELID { get; set; }
        public string CODE { get; set; }
        public float RATE { get; set; }
        public string DESC { get; set; }
        public int PROD_ID { get; set; }
        public bool IN_STORE { get; set; }
        public bool HAS_PRODUCT { get; set; }
    }
    /// <summary>
    /// A test status from km_test_statuses with its name and FILE_NAME.
    /// </summary>
    public class Status
    {
        public int ID { get; set; }
        public string NAME { get; set; }
        public string FILE_NAME { get; set; }
        public Status()
        {

        }
        public Status(km_test_statuses C)
        {
            ID = C.ID;
            NAME = C.NAME;
            FILE_NAME = C.FILE_NAME;
        }
    }


    /// <summary>
    /// Student record; INSTRUCTOR_ID is nullable, so a student may have no linked instructor.
    /// </summary>
    public class Student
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
        public DateTime LAST_UPD { get; set; }
        public bool MAIL_SIGN { get; set; }
        public string INST_NAME { get; set; }
        public string INST_EMAIL { get; set; }
        public string MY_KEY { get; set; }
        public string KEY_BY { get; set; }
        public int? INSTRUCTOR_ID { get; set; }

        public Student()
        {

        }
        /// <summary>
        /// Copies each of the 21 properties from the entity column of the same name.
        /// </summary>
        public Student(km_students S)
        {
            ID = S.ID;
            COUNTRY = S.COUNTRY;
            F_NAME = S.F_NAME;
            L_NAME = S.L_NAME;
            P_ID_TYPE = S.P_ID_TYPE;
            P_ID = S.P_ID;
            DOB = S.DOB;
            TEL1 = S.TEL1;
            TEL2 = S.TEL2;
            EMAIL = S.EMAIL;
            ADDRESS = S.ADDRESS;
            LEVEL = S.LEVEL;
            COMMENT = S.COMMENT;
            DIRECT_ID = S.DIRECT_ID;
            LAST_UPD = S.LAST_UPD;
            MAIL_SIGN = S.MAIL_SIGN;
            INST_EMAIL = S.INST_EMAIL;
            INST_NAME = S.INST_NAME;
            MY_KEY = S.MY_KEY;
            KEY_BY = S.KEY_BY;
            INSTRUCTOR_ID = S.INSTRUCTOR_ID;
        }
    }

    /// <summary>
    /// An uploaded file, which can carry its content as base64 text in FILEASBASE64 or as raw bytes
    /// in FILEASBYTEARRAY.
    /// </summary>
    public class FileToUpload
    {
        public string FILENAME { get; set; }
        public string FILETYPE { get; set; }
        public string FILEASBASE64 { get; set; }
        public byte[] FILEASBYTEARRAY { get; set; }
        public string USERTYPE { get; set; }
    }

    /// <summary>
    /// A default email address with IsEnable telling whether it is switched on.
    /// </summary>
    public class DefaultEmail
    {
        public string Email { get; set; }
        public bool IsEnable { get; set; }
    }


    public class ProfilePicResponse
    {
        public string FilePath { get; set; }
    }

    /// <summary>
    /// A group header owned by the instructor in InstructorId.
    /// </summary>
    public class AttendanceGroup
    {
        public int GroupId { get; set; }
        public string GroupName { get; set; }
        public string Description { get; set; }
        public int InstructorId { get; set; }
    }

    /// <summary>
    /// One student's presence in one group for one instructor.
    /// </summary>
    public class StudentAttendance
    {
        public int GroupId { get; set; }
        public int InstructorId { get; set; }
        public int StudentId { get; set; }
        public bool IsPresent { get; set; }
    }
    /// <summary>
    /// A new group's name, description and instructor, plus one presence entry per student.
    /// </summary>
    public class NewGroupAttendance
    {
        public string GroupName { get; set; }
        public string Description { get; set; }
        public int InstructorId { get; set; }
        public List<StudentAttendance> Students { get; set; }
    }

    /// <summary>
    /// A test with its status; Techniques is not set by either constructor, so it stays null until
    /// assigned.
    /// </summary>
    public class Tests
    {
        public int ID { get; set; }
        public string NAME { get; set; }
        public string DESCRIPTION { get; set; }
        public int CENTER { get; set; }
        public string UID { get; set; }
        public DateTime TEST_DATE { get; set; }
        public int STATUS { get; set; }
        public string FREE_TEXT { get; set; }
        public Boolean IS_TEMP { get; set; }
        public string DEV_ID { get; set; }
        public Boolean IS_ARCH { get; set; }
        public int PROD_ID { get; set; }
        public sbyte CLS { get; set; }
        public Boolean IS_DEMO { get; set; }
        public DateTime? DATE_CREATED { get; set; }


        public List<Technique> Techniques { get; set; }
        /// <summary>
        /// A public field rather than a property, holding the status built from the entity's
        /// km_test_statuses.
        /// </summary>
        public Status km_test_statuses;

        public Tests()
        {
        }

        /// <summary>
        /// T.km_test_statuses must be non-null, because the Status constructor reads its ID, NAME
        /// and FILE_NAME.
        /// </summary>
        public Tests(km_tests T, v_centerscountries C)
        {
            this.ID = T.ID;
            this.NAME = T.NAME;
            this.DESCRIPTION = T.DESCRIPTION;
            this.CENTER = T.CENTER;
            this.UID = T.UID;
            this.TEST_DATE = T.TEST_DATE;
            this.STATUS = T.STATUS;
            this.FREE_TEXT = T.FREE_TEXT;
            this.IS_TEMP = T.IS_TEMP;
            this.DEV_ID = T.DEV_ID;
            this.IS_ARCH = T.IS_ARCH;
            this.PROD_ID = T.PROD_ID;
            this.CLS = T.CLS;
            this.IS_DEMO = T.IS_DEMO;
            this.DATE_CREATED = T.DATE_CREATED;
            km_test_statuses = new Status(T.km_test_statuses);
        }

    }

    /// <summary>
    /// A student's entry in a test; PRESENT is an int here, while the view models and StudentInfo
    /// use a bool.
    /// </summary>
    public class Test_Student
    {
        public int ID { get; set; }
        public int TEST_ID { get; set; }
        public int STUDENT_ID { get; set; }
        public int PRESENT { get; set; }
        public int SHIRT_NUM { get; set; }
        public string INST_NAME { get; set; }
        public string INST_EMAIL { get; set; }
        public bool SENT_EMAIL { get; set; }
        public bool FAIL { get; set; }
        public string FREE_TEXT { get; set; }
        public Test_Student()
        {
        }
        public Test_Student(km_test_student S)
        {
            this.ID = S.ID;
            this.TEST_ID = S.TEST_ID;
            this.STUDENT_ID = S.STUDENT_ID;
            this.PRESENT = S.PRESENT;
            this.SHIRT_NUM = S.SHIRT_NUM;
            this.INST_NAME = S.INST_NAME;
            this.INST_EMAIL = S.INST_EMAIL;
            this.SENT_EMAIL = S.SENT_EMAIL;
            this.FAIL = S.FAIL;
            this.FREE_TEXT = S.FREE_TEXT;
        }
    }




    /// <summary>
    /// Carries the students to sync into the test whose id is TestId.
    /// </summary>
    public class SyncStudentInTest
    {
        public int TestId { get; set; }
        public List<StudentInfo> StudentInfo { get; set; }
    }
    public class GroupIds
    {
        public int GroupId { get; set; }
    }
    /// <summary>
    /// One student's details and test result as sent for syncing; LocalId is a string, and ShirtNum
    /// and INSTRUCTOR_ID may be null.
    /// </summary>
    public class StudentInfo
    {
        public int StudentId { get; set; }

        public string Email { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public int Level { get; set; }

        public int Country { get; set; }

        public bool Fail { get; set; }

        public string FreeText { get; set; }

        public bool Present { get; set; }

        public string LocalId { get; set; }
        public int? ShirtNum { get; set; }

        public bool DefaultEmail { get; set; }

        public int? INSTRUCTOR_ID { get; set; }
    }

    /// <summary>
    /// Ties a user id and user type to one device id.
    /// </summary>
    public class OneDeviceLogin
    {
        public int UserId { get; set; }
        public string UserType { get; set; }
        public string DeviceId { get; set; }
    }
}
