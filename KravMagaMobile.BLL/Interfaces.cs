// The service interfaces that the controllers and the OAuth providers call.
using System.Collections.Generic;
using KravMagaMobile.BLL.Models;

namespace KravMagaMobile.BLL.Services
{
    /// <summary>
    /// Login and GetUser return null when the input is empty or when no user matches. Release
    /// disposes the service's context, so the instance cannot be used after that call.
    /// </summary>
    public interface IAuth
    {
        User Login(string userName, string password);
        User GetUser(string email);
        void Release();
    }
}

namespace KravMagaMobile.BLL.Services.interfaces
{
    public interface IUsers
    {
        User GetUserById(int id);
        /// <summary>
        /// userType picks the table that is written: "Manager" writes km_managers, any other
        /// non-empty value writes km_instructors, and null or empty first looks the type up from
        /// the user id.
        /// </summary>
        bool UpdateDeviceId(int userId, string oldDeviceId, string newDeviceId, string userType);
        bool UpdateProfilePic(int userId, string userType, string fileName);
        bool SaveDefaultEmail(int userId, string email, bool isEnable);
        bool SaveNotification(Notification notification);
        bool SaveFirebaseId(FireBase fireBase);
        FireBase GetFireBaseData(int userId);
        /// <summary>
        /// Returns true only when the user's row exists, its default-email flag is set, and the
        /// stored address is non-empty. The out email is filled in every case, with null when no
        /// row exists.
        /// </summary>
        bool IsDefaultEmailEnabled(int id, out string email);
    }

    public interface ITests
    {
        Test GetTest(int testId);
        /// <summary>
        /// Throws ItemNotFoundException when the test id is unknown. Throws
        /// UnauthorizedAccessException when userId neither passes the center country check nor has
        /// an instructor link to the test.
        /// </summary>
        Test GetTest(int userId, int id, int lang);
        Test GetTestInfo(int userId, int id, int lang);
        List<Test> GetTestsByCenter(int userId, int center, int lang);
        void MoveToArchive(int userId, int id);
        /// <summary>
        /// Inserts or updates the row keyed by the TestId and StudentId pair, and returns that
        /// row's id.
        /// </summary>
        int AddUpdateStudent(TestStudent student);
        ResultResponseModel GetTestResults(int testId);
    }

    public interface IStudents
    {
        List<Leveln> GetLevels();
        int AddStudent(StudentDTO student);
        List<StudentDTO> GetStudentByInstructorId(int instructorId);
    }

    public interface IGroups
    {
        List<Groups> GetGroups();
        List<Groups> GetGroups(int userId);
        Groups GetGroupdByID(int groupId);
        List<StudentDTO> GetStudentsByGroupId(int groupId, int userId);
        Groups CreateGroup(Groups group);
        bool UpdateGroup(Groups group);
        /// <summary>
        /// Removes every listed group together with its membership rows in one save, then returns
        /// true. Ids that match no group are skipped.
        /// </summary>
        bool DeleteGroupdByID(List<int> groupIds);
    }

    public interface IAttendance
    {
        bool CreateAttendance(Attendance attendance);
    }

    public interface ICountries
    {
        List<Country> GetCountries(int lang);
        List<Country> GetCountriesByInstructor(int userId, int lang);
    }
}
