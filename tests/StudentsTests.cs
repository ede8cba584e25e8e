/*
 * Tests the student and sync routes that a device uses to upload a test session. New students are
 * added to a test and matched again by shirt number. Results with fail flags and base64 files are
 * stored, and the files are written to disk. The test status advances as sync calls arrive.
 * Expected database values come back from Sql as text with tabs between columns and newlines
 * between rows. The remaining tests check result reading and student lists, where test 3 answers
 * Unauthorized for the default token.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using static KravMagaMobile.Tests.Api;

namespace KravMagaMobile.Tests
{
    public class StudentsTests
    {
        [Fact]
        public void StudentsCountriesListsEveryLanguage()
        {
            // Every language's countries come back here, three rows in all, without a lang filter.
            Assert.Equal(3, Get("api/students/countries", Token()).Ok().GetArrayLength());
        }

        [Fact]
        public void SyncNewStudentAddsTheStudentToTheTestOncePerShirt()
        {
            var token = Token();
            // A random shirt number keeps a rerun from matching a row left by an earlier run.
            var shirt = new Random().Next(1000, 100000);
            var student = new { TESTID = 3, COUNTRY = 1, EMAIL = "new@example.test", F_NAME = "Noa", L_NAME = "", LEVEL = 1, PRESENT = true, LOCALID = "local-1", SHIRT_NUM = shirt };
            // The answer pairs the device's local id with the server id of the new test-student
            // row, so the device can link its own record.
            var first = Post("api/sync/SyncNewStudent", new[] { student }, token).Ok()[0];
            Assert.Equal("local-1", first.GetProperty("localId").GetString());
            var id = first.GetProperty("serverId").GetInt32();
            Assert.Equal("Noa\tA\t1", Sql($"SELECT s.F_NAME, s.L_NAME, t.PRESENT FROM km_test_student t JOIN km_students s ON s.ID = t.STUDENT_ID WHERE t.ID = {id}"));
            // Posting the same student with the same shirt again answers the same server id, so no
            // second row is added.
            Assert.Equal(id, Post("api/sync/SyncNewStudent", new[] { student }, token).Ok()[0].GetProperty("serverId").GetInt32());
        }

        [Fact]
        public void V2SyncNewStudentCreatesNewStudentsForTheInstructorAndKeepsExistingOnes()
        {
            var info = new object[]
            {
                new { StudentId = 0, Email = "v2@example.test", FirstName = "Tal", LastName = "Gil", Level = 1, Country = 1, Present = true, LocalId = "n1", ShirtNum = 31 },
                new { StudentId = 2, Present = false, LocalId = "n2", ShirtNum = 32 }
            };
            // StudentId 0 asks for a new student to be created, while a nonzero StudentId names an
            // existing student.
            var ids = Post("api/v2/sync/SyncNewStudent", new { TestId = 3, StudentInfo = info }, Token()).Ok();
            var created = ids.EnumerateArray().Single(i => i.GetProperty("localId").GetString() == "n1").GetProperty("serverId").GetInt32();
            // The new student belongs to the signed-in instructor (id 1), and the shirt number is
            // stored on the test row.
            Assert.Equal("Tal\t1\t31", Sql($"SELECT s.F_NAME, s.INSTRUCTOR_ID, t.SHIRT_NUM FROM km_test_student t JOIN km_students s ON s.ID = t.STUDENT_ID WHERE t.ID = {created}"));
            // The existing student comes back with the id of its existing test-student row, 3
            // here.
            Assert.Equal("3", ids.EnumerateArray().Single(i => i.GetProperty("localId").GetString() == "n2").GetProperty("serverId").GetInt32().ToString());
        }

        [Fact]
        public void SyncStudentsResultsStoresResultsFailAndFiles()
        {
            var name = "note" + Guid.NewGuid().ToString("N") + ".txt";
            var result = new { TESTID = 3, TEST_STUDENT_ID = 3, PASSED = 0, LEVELID = 21, FAIL = true, FAIL_FREE_TEXT = "Stopped", FREE_TEXT = "Late",
                FILES = new[] { new { FILENAME = name, FILETYPE = "text/plain", FILEASBASE64 = "data:text/plain;base64,aGVsbG8=" } } };
            Post("api/sync/SyncStudentsResults", new[] { result }, Token()).Ok();
            // PASSED 0 and FAIL true come back as 0 and 1; FREE_TEXT stays on the result row while
            // FAIL_FREE_TEXT goes to the test-student row.
            Assert.Equal("0\t1\tLate", Sql("SELECT PASSED, FAIL, FREE_TEXT FROM km_test_student_results WHERE TEST_STUDENT_ID = 3 AND TEST_LEVEL_ID = 21"));
            Assert.Equal("1\tStopped", Sql("SELECT FAIL, FREE_TEXT FROM km_test_student WHERE ID = 3"));
            var stored = Sql("SELECT f.FILE_URL FROM km_file_upload f JOIN km_test_student_results r ON r.ID = f.RESULT_ID WHERE r.TEST_STUDENT_ID = 3 ORDER BY f.ID DESC LIMIT 1");
            // FILE_URL is stored as a path relative to the server's FilePath folder, and the file
            // found there must hold the decoded content.
            Assert.Equal("hello", File.ReadAllText(Path.Combine(Root, "src", "FilePath", stored)));

            // no fail flag; two files of one name; a file that is not base64
            var file = new { FILENAME = name, FILETYPE = "text/plain", FILEASBASE64 = "aGVsbG8=" };
            var plain = new { TESTID = 3, TEST_STUDENT_ID = 3, PASSED = 1, LEVELID = 22, FILES = new[] { file, file } };
            Post("api/sync/SyncStudentsResults", new[] { plain }, Token()).Ok();
            // A missing FAIL flag is stored as 0, and two files sent with one name both get an
            // upload row.
            Assert.Equal("1\t0\t2", Sql("SELECT r.PASSED, r.FAIL, COUNT(f.ID) FROM km_test_student_results r JOIN km_file_upload f ON f.RESULT_ID = r.ID WHERE r.TEST_STUDENT_ID = 3 AND r.TEST_LEVEL_ID = 22 GROUP BY r.ID"));
            var broken = new { TESTID = 3, TEST_STUDENT_ID = 3, PASSED = 1, LEVELID = 22, FILES = new[] { new { FILENAME = name, FILETYPE = "text/plain", FILEASBASE64 = "not base64!" } } };
            // A single file that is not valid base64 makes the whole request answer BadRequest.
            Assert.Equal(System.Net.HttpStatusCode.BadRequest, Post("api/sync/SyncStudentsResults", new[] { broken }, Token()).StatusCode);
        }

        [Fact]
        public void SyncTestStatusMarksTheTestRunningOrDone()
        {
            var token = Token();
            // LastRow false sets the test's status to 2, and LastRow true then sets it to 3.
            Post("api/sync/SyncTestStatus", new { TestId = 3, LastRow = false }, token).Ok();
            Assert.Equal("2", Sql("SELECT STATUS FROM km_tests WHERE ID = 3"));
            Post("api/sync/SyncTestStatus", new { TestId = 3, LastRow = true }, token).Ok();
            Assert.Equal("3", Sql("SELECT STATUS FROM km_tests WHERE ID = 3"));
        }

        [Fact]
        public void TestResultsListEachStudentsLevels()
        {
            var results = Get("api/getTestResults/2", Token()).Ok();
            var eli = results.GetProperty("students").EnumerateArray().Single(s => s.GetProperty("firstName").GetString() == "Eli");
            // Each student in the answer carries a results array with level codes and free text.
            Assert.Contains(eli.GetProperty("results").EnumerateArray(), r => r.GetProperty("levelCode").GetString() == "A1" && r.GetProperty("freeText").GetString() == "Guard too low");
            // Test 3 answers Unauthorized for this token.
            Assert.Equal(System.Net.HttpStatusCode.Unauthorized, Get("api/getTestResults/3", Token()).StatusCode);
        }

        [Fact]
        public void InstructorsStudentsAreListedForStudentsAndAttendance()
        {
            var token = Token();
            foreach (var url in new[] { "api/students/instructor", "api/attendance/instructor" })
            {
                var students = Get(url, token).Ok();
                Assert.Contains(students.EnumerateArray(), s => s.GetProperty("firstName").GetString() == "Eli");
                // No student in either list may have an instructorid other than 1.
                Assert.DoesNotContain(students.EnumerateArray(), s => s.GetProperty("instructorid").GetInt32() != 1);
            }
        }
    }
}
