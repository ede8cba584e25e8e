// Models that the BLL services take and return.
using System;
using System.Collections.Generic;
using KravMagaMobile.DAL;

namespace KravMagaMobile.BLL.Models
{
    /// <summary>
    /// Built by UserStore.ToUser. After that mapping Email and DefaultEmail are never null (they
    /// fall back to empty strings), and PaymentStatus carries the OK_DOWNLOAD value of the users
    /// view.
    /// </summary>
    public class User
    {
        public int Id { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Profile { get; set; }
        public int Role { get; set; }
        public int PaymentStatus { get; set; }
        public string DefaultEmail { get; set; }
        public string UserType { get; set; }
        public string DeviceId { get; set; }
    }

    /// <summary>
    /// UsersService.SaveFirebaseId keeps one stored device id for each pair of UserId and UserType.
    /// </summary>
    public class FireBase
    {
        public int UserId { get; set; }
        public string UserType { get; set; }
        public string DeviceId { get; set; }
    }

    public class Notification
    {
        public int UserId { get; set; }
        public string UserType { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Null means the current server time when SaveNotification stores the notification.
        /// </summary>
        public DateTime? PublishedOn { get; set; }
    }

    public class NotificationData
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        public string Message { get; set; }
        public DateTime Date { get; set; }
    }

    public class Country
    {
        public int Id { get; set; }
        public int LandId { get; set; }
        public string Name { get; set; }
        public string Abv { get; set; }
        public string FileName { get; set; }
    }

    public class Leveln
    {
        public int Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// Filled by TestsService.ToTest. Name and Description come from the requested language when a
    /// translation row exists, and from the test row otherwise.
    /// </summary>
    public class Test
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int CenterId { get; set; }
        public string Uid { get; set; }
        public DateTime TestDate { get; set; }
        public int Status { get; set; }
        public string FreeText { get; set; }
        /// <summary>
        /// GetTestsByCenter lists only tests whose IsTemp and IsArch are both false.
        /// </summary>
        public bool IsTemp { get; set; }
        public bool IsArch { get; set; }
        public bool IsDemo { get; set; }
        public int ProdId { get; set; }
        public sbyte Cls { get; set; }
        public DateTime? DateCreated { get; set; }
        /// <summary>
        /// Taken from the first instructor link row of the test; 0 when the test has no link.
        /// </summary>
        public int InstructorId { get; set; }
        /// <summary>
        /// Only the three-argument GetTest fills this list; GetTest(testId), GetTestInfo and
        /// GetTestsByCenter leave it null.
        /// </summary>
        public List<Technique> Techniques { get; set; }
    }

    public class Technique
    {
        public int Id { get; set; }
        public int Sort { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Copied from RATE of the v_test_levels view row.
        /// </summary>
        public float Score { get; set; }
        public List<Mistake> Mistakes { get; set; }
    }

    public class Mistake
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// Input to AddUpdateStudent. TestId and StudentId find the row, and every other field
    /// overwrites the stored value. Present is stored as 1 or 0.
    /// </summary>
    public class TestStudent
    {
        public int TestId { get; set; }
        public int StudentId { get; set; }
        public bool Present { get; set; }
        public int ShirtNum { get; set; }
        public string InstName { get; set; }
        public string InstEmail { get; set; }
        public bool SentEmail { get; set; }
        public bool Fail { get; set; }
        public string FreeText { get; set; }
    }

    public class ResultResponseModel
    {
        public int TestId { get; set; }
        public string TestName { get; set; }
        public List<StudentResult> Students { get; set; }
    }

    public class StudentResult
    {
        /// <summary>
        /// Id of the km_test_student row, which result rows point to. This differs from StudentId,
        /// the id of the student.
        /// </summary>
        public int TestStudentId { get; set; }
        public int StudentId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public int ShirtNum { get; set; }
        public bool Present { get; set; }
        public bool Fail { get; set; }
        public string FreeText { get; set; }
        /// <summary>
        /// One entry per result row of this test student, in ascending result id order.
        /// </summary>
        public List<LevelResult> Results { get; set; }
    }

    public class LevelResult
    {
        public int Id { get; set; }
        public int TestLevelId { get; set; }
        public string LevelCode { get; set; }
        /// <summary>
        /// Null when the result points to a level that is not among the test's levels. Rate is then
        /// 0.
        /// </summary>
        public string LevelName { get; set; }
        public float Rate { get; set; }
        public bool Passed { get; set; }
        public bool Fail { get; set; }
        public bool Locked { get; set; }
        public int TestLevelFailId { get; set; }
        public string FreeText { get; set; }
        /// <summary>
        /// FILE_URL values of the uploads whose RESULT_ID equals this result's Id; empty when there
        /// are none.
        /// </summary>
        public List<string> Files { get; set; }
    }

    public class StudentDTO
    {
        public int Id { get; set; }
        public int CountryId { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public int LevelId { get; set; }
        /// <summary>
        /// True only when the column holds true; both null and false map to false.
        /// </summary>
        public bool DefautEmail { get; set; }
        /// <summary>
        /// 0 means no instructor. From maps a null column to 0, and AddStudent stores null for any
        /// value of 0 or below.
        /// </summary>
        public int INSTRUCTORID { get; set; }

        /// <summary>
        /// Callers run this after ToList, so the mapping works on rows already in memory rather
        /// than inside the database query.
        /// </summary>
        internal static StudentDTO From(km_students s)
        {
            return new StudentDTO { Id = s.ID, CountryId = s.COUNTRY, Email = s.EMAIL, FirstName = s.F_NAME, LastName = s.L_NAME, LevelId = s.LEVEL, DefautEmail = s.DEFAULT_EMAIL == true, INSTRUCTORID = s.INSTRUCTOR_ID ?? 0 };
        }
    }

    public class Groups
    {
        public int GroupId { get; set; }
        public string GroupName { get; set; }
        public string Description { get; set; }
        public int InstructorId { get; set; }
        /// <summary>
        /// When writing, null is treated as an empty list and duplicates are dropped. When reading,
        /// ids come back in the order the membership rows were loaded.
        /// </summary>
        public List<int> StudentIds { get; set; }
    }

    public class DeleteGroup
    {
        public int GroupId { get; set; }
    }

    public class Attendance
    {
        public int GroupId { get; set; }
        public int InstructorId { get; set; }
        /// <summary>
        /// Null means the current server time. A single timestamp is shared by every student of the
        /// call.
        /// </summary>
        public DateTime? Date { get; set; }
        public List<AttendanceStudent> Students { get; set; }
    }

    public class AttendanceStudent
    {
        public int StudentId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        /// <summary>
        /// Stored as IS_PRESENT of the attendance row.
        /// </summary>
        public bool present { get; set; }
    }
}
