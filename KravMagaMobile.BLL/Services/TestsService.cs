// Tests: reading a test (with its techniques and mistakes in a language), the tests of a center, archive, students and results.
using System;
using System.Collections.Generic;
using System.Linq;
using KravMagaMobile.BLL.Exceptions;
using KravMagaMobile.BLL.Models;
using KravMagaMobile.BLL.Services.interfaces;
using KravMagaMobile.DAL;

namespace KravMagaMobile.BLL.Services
{
    public class TestsService : ITests
    {
        /// <summary>
        /// Each TestsService has its own context, shared by all of its queries and by the Find and
        /// CanAccess helpers.
        /// </summary>
        private readonly KravMagaEntities db = new KravMagaEntities();

        public Test GetTest(int testId)
        {
            var test = db.km_tests.FirstOrDefault(t => t.ID == testId);
            // This overload skips the access check, always uses language 1 for the texts, and
            // returns null for an unknown id instead of throwing.
            return test == null ? null : ToTest(test, 1);
        }

        public Test GetTest(int userId, int id, int lang)
        {
            // Find throws before any further query runs. The fails are loaded once and matched to
            // techniques in memory.
            var test = ToTest(Find(userId, id), lang);
            // Loads the mistakes of this test in the requested language, sorted by SORT, so each
            // technique's Mistakes list keeps that order.
            var fails = db.v_level_fails.Where(f => f.TEST_ID == id && f.LANG == lang).OrderBy(f => f.SORT).ToList();
            // Techniques are sorted by SORT. A technique's mistakes are the fails whose
            // TEST_LEVEL_ID equals its Id, so a technique without fails gets an empty list.
            test.Techniques = db.v_test_levels.Where(l => l.TEST_ID == id && l.LANG == lang).OrderBy(l => l.SORT).ToList()
                .Select(l => new Technique
                {
                    Id = l.ID, Sort = l.SORT, Code = l.CODE, Name = l.NAME, Description = l.DESCRIPTION, Score = l.RATE,
                    Mistakes = fails.Where(f => f.TEST_LEVEL_ID == l.ID).Select(f => new Mistake { Id = f.ID, Name = f.NAME }).ToList()
                }).ToList();
            return test;
        }

        public Test GetTestInfo(int userId, int id, int lang)
        {
            // Runs the same checks as the three-argument GetTest but returns no techniques.
            return ToTest(Find(userId, id), lang);
        }

        public List<Test> GetTestsByCenter(int userId, int center, int lang)
        {
            // A failed access check returns an empty list, whereas Find throws.
            if (!CanAccess(userId, center))
                return new List<Test>();
            // Archived and temporary tests are excluded, and the newest come first. ToTest runs
            // two more queries per test, so ten tests cost twenty extra queries.
            return db.km_tests.Where(t => t.CENTER == center && t.IS_ARCH == false && t.IS_TEMP == false).OrderByDescending(t => t.TEST_DATE)
                .ToList().Select(t => ToTest(t, lang)).ToList();
        }

        public void MoveToArchive(int userId, int id)
        {
            // Find throws for an unknown test or a refused user, so nothing is written in those
            // cases.
            Find(userId, id).IS_ARCH = true;
            db.SaveChanges();
        }

        public int AddUpdateStudent(TestStudent student)
        {
            // Looks up the row by the TestId and StudentId pair; calling again with the same pair
            // updates that row.
            var row = db.km_test_student.FirstOrDefault(s => s.TEST_ID == student.TestId && s.STUDENT_ID == student.StudentId);
            if (row == null)
            {
                row = new km_test_student { TEST_ID = student.TestId, STUDENT_ID = student.StudentId };
                db.km_test_student.Add(row);
            }
            // Every field is overwritten from the input. For example, a null FreeText clears any
            // text already stored.
            row.PRESENT = student.Present ? 1 : 0;
            row.SHIRT_NUM = student.ShirtNum;
            row.INST_NAME = student.InstName;
            row.INST_EMAIL = student.InstEmail;
            row.SENT_EMAIL = student.SentEmail;
            row.FAIL = student.Fail;
            row.FREE_TEXT = student.FreeText;
            db.SaveChanges();
            // For a new row the ID is known only after SaveChanges inserts it.
            return row.ID;
        }

        /// <summary>
        /// Makes no access check, only an existence check, and throws ItemNotFoundException for an
        /// unknown id.
        /// </summary>
        public ResultResponseModel GetTestResults(int testId)
        {
            var test = db.km_tests.FirstOrDefault(t => t.ID == testId);
            if (test == null)
                throw new ItemNotFoundException("Test " + testId + " not found");
            // Students are ordered by shirt number and results by id. These orders carry into the
            // model.
            var students = db.km_test_student.Where(s => s.TEST_ID == testId).OrderBy(s => s.SHIRT_NUM).ToList();
            var results = db.km_test_student_results.Where(r => r.TEST_ID == testId).OrderBy(r => r.ID).ToList();
            var levels = db.km_test_levels.Where(l => l.TEST_ID == testId).ToList();
            // Joining to the result rows of this test loads only this test's uploads.
            var files = (from f in db.km_file_upload
                         join r in db.km_test_student_results on f.RESULT_ID equals r.ID
                         where r.TEST_ID == testId
                         select f).ToList();
            var model = new ResultResponseModel { TestId = test.ID, TestName = test.NAME, Students = new List<StudentResult>() };
            foreach (var s in students)
            {
                // When the navigation yields no student row, an empty entity stands in, so names
                // and email come out null.
                var student = s.km_students ?? new km_students();
                model.Students.Add(new StudentResult
                {
                    TestStudentId = s.ID, StudentId = s.STUDENT_ID, FirstName = student.F_NAME, LastName = student.L_NAME, Email = student.EMAIL,
                    ShirtNum = s.SHIRT_NUM, Present = s.PRESENT == 1, Fail = s.FAIL, FreeText = s.FREE_TEXT,
                    Results = results.Where(r => r.TEST_STUDENT_ID == s.ID).Select(r =>
                    {
                        // Uses the same fallback for a missing level: code and name are null and
                        // Rate is 0.
                        var level = levels.FirstOrDefault(l => l.ID == r.TEST_LEVEL_ID) ?? new km_test_levels();
                        return new LevelResult
                        {
                            Id = r.ID, TestLevelId = r.TEST_LEVEL_ID, LevelCode = level.CODE, LevelName = level.NAME, Rate = level.RATE,
                            Passed = r.PASSED, Fail = r.FAIL, Locked = r.LOCKED, TestLevelFailId = r.TEST_LEVEL_FAIL_ID, FreeText = r.FREE_TEXT,
                            Files = files.Where(f => f.RESULT_ID == r.ID).Select(f => f.FILE_URL).ToList()
                        };
                    }).ToList()
                });
            }
            return model;
        }

        /// <summary>
        /// A user is allowed through either CanAccess or an instructor link row for this user and
        /// test. For example, an instructor from another country who is linked to the test still
        /// passes.
        /// </summary>
        private km_tests Find(int userId, int id)
        {
            var test = db.km_tests.FirstOrDefault(t => t.ID == id);
            if (test == null)
                throw new ItemNotFoundException("Test " + id + " not found");
            if (!CanAccess(userId, test.CENTER) && db.km_test_instructor.FirstOrDefault(i => i.TEST_ID == id && i.INSTRUCTOR_ID == userId) == null)
                throw new UnauthorizedAccessException();
            return test;
        }

        /// <summary>
        /// An unknown user is refused. A manager whose IS_GIT is set may access any center. Anyone
        /// else needs the center's country in v_centerscountries to equal their COUNTRY; for
        /// example, center 5 in country 3 is open to a user whose COUNTRY is 3.
        /// </summary>
        private bool CanAccess(int userId, int center)
        {
            var user = UserStore.ById(db, userId);
            if (user == null)
                return false;
            if (user.USERTYPE == "Manager")
            {
                var manager = db.km_managers.FirstOrDefault(m => m.ID == userId);
                if (manager != null && manager.IS_GIT)
                    return true;
            }
            var place = db.v_centerscountries.FirstOrDefault(c => c.ID == center);
            return place != null && place.COUNTRY == user.COUNTRY;
        }

        private Test ToTest(km_tests t, int lang)
        {
            // The name and description for the language come from km_test_data, falling back to
            // the km_tests columns when that language has no row.
            var data = db.km_test_data.FirstOrDefault(d => d.TEST_ID == t.ID && d.LANG == lang);
            // No order is given, so when a test has several instructor links, which one sets
            // InstructorId is up to the database.
            var instructor = db.km_test_instructor.FirstOrDefault(i => i.TEST_ID == t.ID);
            return new Test
            {
                Id = t.ID, Name = data != null ? data.NAME : t.NAME, Description = data != null ? data.DESCRIPTION : t.DESCRIPTION,
                CenterId = t.CENTER, Uid = t.UID, TestDate = t.TEST_DATE, Status = t.STATUS, FreeText = t.FREE_TEXT, IsTemp = t.IS_TEMP,
                IsArch = t.IS_ARCH, IsDemo = t.IS_DEMO, ProdId = t.PROD_ID, Cls = t.CLS, DateCreated = t.DATE_CREATED,
                InstructorId = instructor != null ? instructor.INSTRUCTOR_ID : 0
            };
        }
    }
}
