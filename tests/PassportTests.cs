/*
 * Covers the country lists and the passport routes. Countries are filtered by a lang query value.
 * The passport routes are called through Send with an access key rather than a bearer token, and
 * they return a student's results, a test with its instructor, or a level by id. An id that
 * matches nothing answers BadRequest.
 */
using System.Net;
using System.Net.Http;
using Xunit;
using static KravMagaMobile.Tests.Api;

namespace KravMagaMobile.Tests
{
    public class PassportAndCountriesTests
    {
        /// <summary>
        /// The key passed to the passport routes; the same call without it answers Unauthorized.
        /// </summary>
        private const string Key = "YOUR_ACCESS_KEY";

        [Fact]
        public void CountriesAreListedInTheAskedLanguage()
        {
            var countries = Get("api/countries?lang=2").Ok();
            // Language 2 yields one country named in that language, while language 1 yields two,
            // so the list depends on the lang value.
            Assert.Equal(1, countries.GetArrayLength());
            Assert.Equal("Israël", countries[0].GetProperty("name").GetString());
            Assert.Equal(2, Get("api/countries?lang=1").Ok().GetArrayLength());
        }

        [Fact]
        public void InstructorCountriesAreTheInstructorsOwn()
        {
            // With an instructor's token only that instructor's own country comes back: a single
            // row with code IL.
            var countries = Get("api/instructors/countries?lang=1", Token()).Ok();
            Assert.Equal(1, countries.GetArrayLength());
            Assert.Equal("IL", countries[0].GetProperty("abv").GetString());
        }

        [Fact]
        public void StudentTestResultsNeedTheAccessKeyAndCarryTheLevel()
        {
            Assert.Equal(HttpStatusCode.Unauthorized, Send(HttpMethod.Get, "api/passport/getstudentTestResults?studentId=1").StatusCode);
            var results = Send(HttpMethod.Get, "api/passport/getstudentTestResults?studentId=1", accessKey: Key).Ok();
            // Each result row carries its level's code and name as well as its free text.
            Assert.Contains(results.EnumerateArray(), r => r.GetProperty("freE_TEXT").GetString() == "Guard too low"
                && r.GetProperty("levelCode").GetString() == "A1" && r.GetProperty("levelName").GetString() == "Kick");
            // Every row returned for studentId 1 must have a tesT_STUDENT_ID of 1.
            Assert.All(results.EnumerateArray(), r => Assert.Equal(1, r.GetProperty("tesT_STUDENT_ID").GetInt32()));
            // A student id with no rows answers BadRequest rather than an empty list.
            Assert.Equal(HttpStatusCode.BadRequest, Send(HttpMethod.Get, "api/passport/getstudentTestResults?studentId=999", accessKey: Key).StatusCode);
        }

        [Fact]
        public void TestDataCarriesTheTestAndItsInstructor()
        {
            var data = Send(HttpMethod.Get, "api/passport/gettestData?testId=2", accessKey: Key).Ok();
            Assert.Equal("Yellow Tel Aviv", data.GetProperty("test").GetProperty("name").GetString());
            Assert.Equal("Avi", data.GetProperty("instructor").GetProperty("f_NAME").GetString());
            // The test data answer nests the test and its instructor as separate objects; an
            // unknown test id answers BadRequest.
            Assert.Equal(HttpStatusCode.BadRequest, Send(HttpMethod.Get, "api/passport/gettestData?testId=999", accessKey: Key).StatusCode);
        }

        [Fact]
        public void LevelDataIsFoundById()
        {
            Assert.Equal("Orange", Send(HttpMethod.Get, "api/passport/getLevelData?levelId=2", accessKey: Key).Ok().GetProperty("name").GetString());
            // A level id with no row answers BadRequest, as the other passport lookups do.
            Assert.Equal(HttpStatusCode.BadRequest, Send(HttpMethod.Get, "api/passport/getLevelData?levelId=9", accessKey: Key).StatusCode);
        }
    }
}
