/*
 * Covers the tests controller: listing a test's students, reading test data, fetching templates,
 * copying a template into a new test, and reading, checking and archiving a test by id.
 * Instructors and managers call the same template route but get different templates and instructor
 * lists back. The copy test checks the new rows with Sql and shows that a batch containing one bad
 * template leaves the test count unchanged. With the default token, test 2 is readable, test 3
 * answers Unauthorized and test 99 answers NotFound.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using Xunit;
using static KravMagaMobile.Tests.Api;

namespace KravMagaMobile.Tests
{
    public class TestsControllerTests
    {
        [Fact]
        public void TestStudentsListsNamesAndPresence()
        {
            var students = Get("api/tests/TestStudents/2", Token()).Ok();
            // Presence comes back as a boolean for each listed student.
            Assert.Contains(students.EnumerateArray(), s => s.GetProperty("firstName").GetString() == "Eli" && s.GetProperty("present").GetBoolean());
            Assert.Equal(HttpStatusCode.Unauthorized, Get("api/tests/TestStudents/3", Token()).StatusCode);
        }

        [Fact]
        public void TestDataIsReadWithOrWithoutAnInstructor()
        {
            var token = Token();
            // Test 2 has an instructor and test 5 has none, yet both are read; each answer is an
            // array, and its first element is checked.
            Assert.Equal("U2", Get("api/tests/TestData/2", token).Ok()[0].GetProperty("uid").GetString());
            Assert.Equal("To archive", Get("api/tests/TestData/5", token).Ok()[0].GetProperty("description").GetString());
        }

        [Fact]
        public void InstructorGetsUnprotectedTemplatesWithTechniquesAndMistakesOfTheLanguage()
        {
            var data = Get("api/tests/GetTestDataInstructor?Lang=1", Token()).Ok();
            // An instructor gets exactly one template; the manager test below sees a second
            // template here.
            var template = Assert.Single(data.GetProperty("testModel").EnumerateArray());
            Assert.Equal("Yellow template", template.GetProperty("name").GetString());
            var techniques = template.GetProperty("techniques");
            Assert.Equal(new[] { "A1", "A2" }, techniques.EnumerateArray().Select(t => t.GetProperty("code").GetString()));
            // Mistakes keep their order, and a technique without mistakes answers an empty array
            // rather than leaving the property out.
            Assert.Equal(new[] { "Low guard", "Wrong foot" }, techniques[0].GetProperty("mistakes").EnumerateArray().Select(m => m.GetProperty("name").GetString()));
            Assert.Equal(0, techniques[1].GetProperty("mistakes").GetArrayLength());
            Assert.Equal("Tel Aviv", Assert.Single(data.GetProperty("center").EnumerateArray()).GetProperty("name").GetString());
            // For an instructor, only one center and one instructor, id 1, are listed.
            Assert.Equal(1, Assert.Single(data.GetProperty("instructors").EnumerateArray()).GetProperty("id").GetInt32());
        }

        [Fact]
        public void ManagerGetsProtectedTemplatesAndTheInstructorsOfTheCountry()
        {
            var data = Get("api/tests/GetTestDataInstructor?Lang=1", Token("mgr1", "mpass1")).Ok();
            // A manager also gets the second template, and the instructor list names two
            // instructors in this order.
            Assert.Equal(new[] { "Black template", "Yellow template" }, data.GetProperty("testModel").EnumerateArray().Select(t => t.GetProperty("name").GetString()));
            Assert.Equal(new[] { "Avi", "Chen" }, data.GetProperty("instructors").EnumerateArray().Select(i => i.GetProperty("f_NAME").GetString()));
        }

        [Fact]
        public void AddNewTestCopiesTheTemplateWithItsLevelsAndFails()
        {
            // Month is zero-based, so Month 0 with Day 5 is stored as the fifth day of the first
            // month at midnight; IS_TEMP is 0, so the copy is a test rather than a template.
            var added = Post("api/tests/AddNewTest", new[] { new { TestId = 1, CenterId = 1, InstructorId = 1, Day = 5, Month = 0, Year = 2027 } }, Token()).Ok();
            var id = added[0].GetProperty("testId").GetInt32();
            Assert.NotEqual(1, id);
            Assert.Equal("Yellow template\t2027-01-05 00:00:00\t0\t1", Sql($"SELECT NAME, TEST_DATE, IS_TEMP, CENTER FROM km_tests WHERE ID = {id}"));
            // Each copied level keeps its code and sort value and stores 11 or 12 in TEMPLATE_ID.
            Assert.Equal("A1 11 1\nA2 12 2", Sql($"SELECT CONCAT_WS(' ', CODE, TEMPLATE_ID, SORT) FROM km_test_levels WHERE TEST_ID = {id} ORDER BY SORT"));
            Assert.Equal("Low guard\nWrong foot", Sql($"SELECT f.NAME FROM km_test_level_fails f JOIN km_test_levels l ON l.ID = f.TEST_LEVEL_ID WHERE l.TEST_ID = {id} ORDER BY f.SORT"));
            // The chosen instructor is linked to the new test through km_test_instructor.
            Assert.Equal("1", Sql($"SELECT INSTRUCTOR_ID FROM km_test_instructor WHERE TEST_ID = {id}"));

            // no level data in language 2: the levels and the language's mistakes are still copied
            id = Post("api/tests/AddNewTest", new[] { new { TestId = 1, CenterId = 1, InstructorId = 1, Day = 5, Month = 0, Year = 2027, Lang = 2 } }, Token()).Ok()[0].GetProperty("testId").GetInt32();
            // With Lang 2, only one mistake, Wrong foot, is copied, and it is joined to level A1.
            Assert.Equal("A1 Wrong foot", Sql($"SELECT CONCAT_WS(' ', l.CODE, f.NAME) FROM km_test_levels l JOIN km_test_level_fails f ON f.TEST_LEVEL_ID = l.ID WHERE l.TEST_ID = {id}"));

            // a request that fails part way leaves no copy behind
            var count = Sql("SELECT COUNT(*) FROM km_tests");
            // The second entry names template 99, for which no test exists.
            var bad = new[] { new { TestId = 1, CenterId = 1, InstructorId = 1, Day = 5, Month = 0, Year = 2027 }, new { TestId = 99, CenterId = 1, InstructorId = 1, Day = 5, Month = 0, Year = 2027 } };
            Assert.Equal(HttpStatusCode.BadRequest, Post("api/tests/AddNewTest", bad, Token()).StatusCode);
            // The count is unchanged, so the first entry's copy was rolled back along with the
            // failed one.
            Assert.Equal(count, Sql("SELECT COUNT(*) FROM km_tests"));
        }

        [Fact]
        public void TestsByCenterListTheCentersTests()
        {
            var tests = Get("api/tests?center=1&lang=1", Token()).Ok();
            Assert.Contains(tests.EnumerateArray(), t => t.GetProperty("id").GetInt32() == 2);
            // Center 1's list includes test 2 but not test 3.
            Assert.DoesNotContain(tests.EnumerateArray(), t => t.GetProperty("id").GetInt32() == 3);
        }

        [Fact]
        public void GetTestAnswersTheTestOrNotFoundOrUnauthorized()
        {
            var token = Token();
            var test = Get("api/tests/2", token).Ok();
            // A test's mistakes are nested under its techniques in the answer.
            Assert.Equal("Low guard", test.GetProperty("techniques")[0].GetProperty("mistakes")[0].GetProperty("name").GetString());
            Assert.Equal(HttpStatusCode.NotFound, Get("api/tests/99", token).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, Get("api/tests/3", token).StatusCode);
        }

        [Fact]
        public void HeadAnswersWhetherTheTestCanBeRead()
        {
            var token = Token();
            // HEAD answers the same statuses as GET for the same three ids.
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Head, "api/tests/2", token).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Head, "api/tests/99", token).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, Send(HttpMethod.Head, "api/tests/3", token).StatusCode);
        }

        [Fact]
        public void DeleteMovesTheTestToTheArchive()
        {
            var token = Token();
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Delete, "api/tests/5", token).StatusCode);
            // Delete sets IS_ARCH to 1 rather than removing the row, and it answers Unauthorized
            // or NotFound as the reads do.
            Assert.Equal("1", Sql("SELECT IS_ARCH FROM km_tests WHERE ID = 5"));
            Assert.Equal(HttpStatusCode.Unauthorized, Send(HttpMethod.Delete, "api/tests/3", token).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Delete, "api/tests/99", token).StatusCode);
        }
    }
}
