/*
 * Serves read-only lookups to callers that present a shared key: a student's test results, a test
 * with its instructor, and a single level. Each action uses AllowAnonymous to skip the class-wide
 * authorization. Instead it checks the request's "accesskey" header against accessKey and returns
 * 401 before touching any data. Queries go straight to the KravMagaEntities context, except the
 * test lookup, which goes through ITests. The context belongs to the controller instance and is
 * released in Dispose.
 */
using KravMagaMobile.BLL.Models;
using KravMagaMobile.BLL.Services.interfaces;
using KravMagaMobile.DAL;
using KravMagaMobile.Models;
using System;
using System.Linq;
using System.Net.Http;
using System.Web.Http;

namespace KravMagaMobile.Controllers
{
    [Authorize]    
    [RoutePrefix("api/passport")]
    public class PassportAppController : ApiController
    {


        public IUsers users;
        public ITests tests;
        /// <summary>
        /// Value each action looks for in the headers; a request passes if any header named exactly
        /// "accesskey" has this value among its values.
        /// </summary>
        public string accessKey = "YOUR_ACCESS_KEY"; 

        /// <summary>
        /// Owned by this controller and released in Dispose, so every query in these actions shares
        /// it.
        /// </summary>
        KravMagaEntities contex = new KravMagaEntities();

        public PassportAppController(IUsers users ,ITests tests)
        {
            this.users = users;
            this.tests = tests;
        }

        [AllowAnonymous]
        [HttpGet]
        [Route("getstudentTestResults")]
        public IHttpActionResult getstudentTestResults([FromUri] int studentId)
        {
            var checkHeader = Request.Headers.Any(x => x.Key == "accesskey" && x.Value.Contains(accessKey));

            if (checkHeader == false)
            {
                return Unauthorized();
            }


            // Non-positive ids skip the lookup and get the same "User not found" response as an
            // unknown student.
            if (studentId > 0)
            {
                // FirstOrDefault keeps a single test-student row for the student, so results are
                // read for that row's test only.
                var testStudent = contex.km_test_student.FirstOrDefault(x => x.STUDENT_ID == studentId);
                if (testStudent == null)
                {
                    return BadRequest("User not found");
                }
                // Results are filtered by both the test and the test-student row and flattened
                // with the linked level's id, code and name; the query is not run here but when
                // the response content is enumerated.
                var getTestLevels = contex.km_test_student_results.Where(x => x.TEST_ID == testStudent.TEST_ID && x.TEST_STUDENT_ID == testStudent.ID)
                    .Select(c => new
                    {
                        c.ID,
                        c.TEST_ID,
                        c.TEST_STUDENT_ID,
                        c.PASSED,
                        c.FREE_TEXT,
                        c.TEST_LEVEL_FAIL_ID,
                        TEST_LEVEL_ID = c.km_test_levels.ID,
                        LevelCode = c.km_test_levels.CODE,
                        LevelName = c.km_test_levels.NAME,
                        c.LOCKED,
                        c.FAIL
                    }).AsQueryable();



                return Ok(getTestLevels);
            }

            return BadRequest("User not found");
        }

        [AllowAnonymous]
        [HttpGet]
        [Route("gettestData")]
        public IHttpActionResult gettestData([FromUri] int testId)
        {
            var checkHeader = Request.Headers.Any(x => x.Key == "accesskey" && x.Value.Contains(accessKey));

            if (checkHeader == false)
            {
                return Unauthorized();
            }

            TestData testData = new TestData();
            // A null test gives 400 "test not found"; otherwise the instructor row matching the
            // test's InstructorId is wrapped in the response model.
            var test = tests.GetTest(testId);
            if (test != null)
            {
                var instructor = contex.km_instructors.FirstOrDefault(x => x.ID == test.InstructorId);

                testData.Test = test;
                testData.Instructor = new KravMagaMobile.Models.Instructor(instructor);
            }
           
            if (test != null)
            {
                return Ok(testData);
            }

            return BadRequest("test not found");
        }

        [AllowAnonymous]
        [HttpGet]
        [Route("getLevelData")]
        public IHttpActionResult getLevelData([FromUri] int levelId)
        {
            var checkHeader = Request.Headers.Any(x => x.Key == "accesskey" && x.Value.Contains(accessKey));

            if (checkHeader == false)
            {
                return Unauthorized();
            }


            // Filtering by id leaves at most one row, so the LVLORDER sort does not change which
            // level comes back; the projection keeps only id, code and name.
            KravMagaMobile.BLL.Models.Leveln levelset = contex.km_levels.OrderBy(lvl => lvl.LVLORDER).Where(x => x.ID == levelId).Select(lvl => new KravMagaMobile.BLL.Models.Leveln
            {
                Id = lvl.ID,
                Code = lvl.CODE,
                Name = lvl.NAME
            }).FirstOrDefault();

            if (levelset != null)
            {
                return Ok(levelset);
            }

            return BadRequest("level not found");
        }

        /// <summary>
        /// Releases the context only on explicit disposal, then lets the base controller clean up.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                contex.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Response shape for gettestData, pairing the business-layer test with its instructor.
        /// </summary>
        public class TestData
        {
            public KravMagaMobile.BLL.Models.Test Test { get; set; }
            public KravMagaMobile.Models.Instructor Instructor { get; set; }
        }
    }
}
