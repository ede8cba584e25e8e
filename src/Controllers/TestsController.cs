/*
 * Web API controller for tests under the api/tests prefix; some actions use attribute routes and
 * the rest rely on conventional routing. Caller identity always comes from the "UserId" claim
 * (plus "UserRole" in one action), never from the userId query parameters. Access checks and
 * several reads go through the injected ITests service, while student lists, test data, instructor
 * setup data and copying of template tests query the entity context directly. The usual flow is
 * GetAddTestDataInstructor listing templates, centers and instructors, then addNewTest copying
 * chosen templates into dated tests assigned to an instructor. All direct queries share one
 * context per controller, disposed in Dispose; the nested classes are request and response shapes.
 */
using KravMagaMobile.BLL.Exceptions;
using KravMagaMobile.BLL.Services.interfaces;
using KravMagaMobile.DAL;
using Microsoft.Owin.Security.OAuth;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Claims;
using System.Web;
using System.Web.Http;

namespace KravMagaMobile.Controllers
{
    /// <summary>
    /// Applied to the class, so every action requires an authenticated caller.
    /// </summary>
    [Authorize]
    [RoutePrefix("api/tests")]
    public class TestsController : ApiController
    {
        private readonly ITests tests;

        /// <summary>
        /// One context per controller instance; every direct query and the transaction in
        /// addNewTest run on it, and Dispose releases it.
        /// </summary>
        KravMagaEntities contex = new KravMagaEntities();
        public TestsController(ITests tests)
        {
            this.tests = tests;

        }
        #region Instructor API
        /// <summary>
        /// Get the students of a test
        /// </summary>
        /// <param name="TestId">Test id</param>
        [HttpGet, Authorize]
        [Route("TestStudents/{TestId}")]
        public IHttpActionResult GetTestStudents(int TestId)
        {


            try
            {
                // The return value is discarded, so this call acts only as a gate: if it throws
                // UnauthorizedAccessException the caller gets 401, and any other exception from it
                // becomes 400. Language 1 is passed because only access matters here.
                tests.GetTestInfo(CurrentUserId(), TestId, 1);
                List<km_test_student> students = contex.km_test_student.Where(r => r.TEST_ID == TestId).ToList();
                var stuList = new List<KravMagaMobile.ModelView.TestStudentsViewModel>();
                foreach (var i in students)
                {
                    KravMagaMobile.ModelView.TestStudentsViewModel st = new KravMagaMobile.ModelView.TestStudentsViewModel();
                    st.FirstName = i.km_students.F_NAME;
                    st.LastName = i.km_students.L_NAME;
                    // PRESENT is numeric in the table; only the value 1 counts as present, any
                    // other value maps to false.
                    st.Present = i.PRESENT == 1;
                    st.StudentId = i.STUDENT_ID;
                    st.ID = i.ID;
                    stuList.Add(st);
                }
                return Ok(stuList);
            }
            catch (UnauthorizedAccessException)
            {
                return Unauthorized();
            }
            catch (Exception err)
            {
                // Any other failure, including a missing student row, becomes a bare 400 with no
                // detail.
                return BadRequest();
            }
           
        }

        /// <summary>
        /// No ITests check runs here; only the class-level authentication applies.
        /// </summary>
        [HttpGet, Authorize]
        [Route("TestData/{TestId}")]
        public IHttpActionResult GetTestData(int TestId)
        {
            //********** GENERAL ***********/
            var test = (from e in contex.km_tests
                        join ed in contex.km_test_instructor on e.ID equals ed.TEST_ID
                        into testInstructors
                        where e.ID == TestId
                        from d in testInstructors.DefaultIfEmpty()
                        select new { Name = e.NAME, Description = e.DESCRIPTION, Center = e.CENTER, UID = e.UID, TestDate = e.TEST_DATE }).ToList().Distinct();

            // An unknown TestId leaves the query empty, so the response is 200 with an empty list
            // rather than 404.
            var result = new List<KravMagaMobile.ModelView.TestDataViewModel>();
            // The left join yields one row per instructor assigned to the test, but none of their
            // columns are selected, so the rows are identical; Distinct on the materialized
            // anonymous objects compares by value and collapses them. Example: a test with 3
            // instructors gives 3 equal rows, reduced to 1. DefaultIfEmpty keeps a test with no
            // instructors as one row.
            foreach (var i in test)
            {
                KravMagaMobile.ModelView.TestDataViewModel p = new ModelView.TestDataViewModel();
                p.Name = i.Name;
                p.Description = i.Description;
                p.Center = i.Center;
                p.UID = i.UID;
                p.TestDate = i.TestDate;
                result.Add(p);
            }

            return Ok(result);
        }
        #endregion

        [HttpGet]
        public IHttpActionResult GetTestsByCenter(int userId, int center, int lang = 1)
        {
            // The userId argument is ignored; the claim-based id is passed instead. Exceptions are
            // not caught here and reach the framework.
            return Ok(tests.GetTestsByCenter(CurrentUserId(), center, lang));
        }

        private static int CurrentUserId()
        {
            // First throws if the "UserId" claim is absent, and Convert.ToInt32 throws if its
            // value is not numeric; callers decide how that surfaces.
            return Convert.ToInt32(ClaimsPrincipal.Current.Claims.First(c => c.Type == "UserId").Value);
        }

        [HttpGet]
        public IHttpActionResult GetTest(int userId, int id, int lang = 1)
        {
            try
            {
                // ItemNotFoundException maps to 404 and UnauthorizedAccessException to 401; other
                // exceptions propagate uncaught.
                return Ok(tests.GetTest(CurrentUserId(), id, lang));
            }
            catch (ItemNotFoundException)
            {
                return NotFound();
            }
            catch (UnauthorizedAccessException)
            {
                return Unauthorized();
            }
        }

        /// <summary>
        /// Answers HEAD requests with the same 404/401 mapping as GetTest.
        /// </summary>
        [HttpHead]
        public IHttpActionResult GetTestInfo(int userId, int id, int lang = 1)
        {
            try
            {
                return Ok(tests.GetTestInfo(CurrentUserId(), id, lang));
            }
            catch (ItemNotFoundException)
            {
                return NotFound();
            }
            catch (UnauthorizedAccessException)
            {
                return Unauthorized();
            }
        }

        /// <summary>
        /// The DELETE verb is routed to the service's MoveToArchive; success returns 200 with no
        /// body.
        /// </summary>
        [HttpDelete]
        public IHttpActionResult MoveToArchive(int userId, int id)
        {
            try
            {
                tests.MoveToArchive(CurrentUserId(), id);
                return Ok();
            }
            catch (ItemNotFoundException)
            {
                return NotFound();
            }
            catch (UnauthorizedAccessException)
            {
                return Unauthorized();
            }
        }

        [HttpGet, Authorize]
        [Route("GetTestDataInstructor")]
        public IHttpActionResult GetAddTestDataInstructor(int Lang = 1)
        {
            try
            {
                bool isManager = false;
                int ManagerId = -1;
                int InsId = -1;
                string UserRole = "";
                // Same lookup as CurrentUserId, repeated inline.
                int userId = Convert.ToInt32(ClaimsPrincipal.Current.Claims.First(c => c.Type == "UserId").Value);
                UserRole = ClaimsPrincipal.Current.Claims.First(c => c.Type == "UserRole").Value;
                // A manager's user id is a km_managers ID, and that row's INST_ID names the
                // instructor whose country scopes the centers. If no manager row exists, MangerObj
                // is null and the dereference throws, ending in the generic 400 below.
                if (UserRole == "Manager")
                {
                    isManager = true;
                    var MangerObj = contex.km_managers.FirstOrDefault(x => x.ID == userId);
                    ManagerId = MangerObj.ID;
                    InsId = MangerObj.INST_ID;
                }
                else
                {
                    InsId = userId;
                }


                km_instructors Instructor = contex.km_instructors.FirstOrDefault(p => p.ID == InsId);
                // Re-reads the same manager row fetched above; stays null for non-managers.
                km_managers Manager = (isManager) ? contex.km_managers.FirstOrDefault(p => p.ID == ManagerId) : null;
                if (Instructor != null)
                {
                    // Non-managers get Role -1 and IsGit false, so they only see unprotected
                    // templates and centers in the instructor's own country. Protected templates
                    // need a manager role of 3 or more.
                    int Role = (Manager == null) ? -1 : Manager.ROLE;
                    bool IsGit = Manager != null ? Manager.IS_GIT : false;


                    // Only template tests (IS_TEMP) are offered, sorted by name. ToList runs
                    // before the Models.Tests constructor because LINQ to Entities cannot
                    // translate a constructor with arguments.
                    List<Models.Tests> testModels = contex.km_tests.Where(r => r.IS_TEMP == true && (r.PROTECTED == false || Role >= 3)).OrderBy(r => r.NAME).ToList().Select(p => new Models.Tests(p, null)).ToList();
                    // IS_GIT lifts the country filter, so such a manager gets centers of every
                    // country in the requested language.
                    List<Models.Centers> centers = contex.v_centerscountries.Where(r => (r.COUNTRY == Instructor.COUNTRY || IsGit) && r.LANG == Lang).ToList().Select(p => new Models.Centers(p)).ToList();

                    // Still a deferred query here; it is ordered by first name followed by last
                    // name and only runs when filtered below.
                    IEnumerable<KravMagaMobile.Models.Instructor> instructors = contex.km_instructors.OrderBy(p => p.F_NAME + p.L_NAME).Select(p => new KravMagaMobile.Models.Instructor { ID = p.ID, F_NAME = p.F_NAME, L_NAME = p.L_NAME, EMAIL = p.EMAIL, COUNTRY = p.COUNTRY });
                    // Managers see instructors in their own country, or all of them when IS_GIT;
                    // anyone else sees only themselves.
                    instructors = (Manager != null) ? instructors.Where(p => p.COUNTRY == Manager.COUNTRY || Manager.IS_GIT).ToList() : instructors.Where(p => p.ID == InsId).ToList();
                    foreach (var Template in testModels)
                    {
                        // One query per template: its levels in the requested language, sorted by
                        // SORT, each with its mistakes from a group join, also filtered to that
                        // language. A level with no mistakes gets an empty list.
                        var testTechnics = from testlevel in contex.v_test_levels
                                           join test_level_fail in contex.v_level_fails on testlevel.ID equals test_level_fail.TEST_LEVEL_ID
                                           into levelFails
                                           where testlevel.TEST_ID == Template.ID && testlevel.LANG == Lang
                                           orderby testlevel.SORT
                                           select new BLL.Models.Technique()
                                           {
                                               Sort = testlevel.SORT,
                                               Code = testlevel.CODE,
                                               Description = testlevel.DESCRIPTION,
                                               Id = testlevel.ID,
                                               Name = testlevel.NAME,
                                               Score = testlevel.RATE,
                                               Mistakes = levelFails.Where(x => x.LANG == Lang).Select(mistake => new BLL.Models.Mistake()
                                               {
                                                   Id = mistake.ID,
                                                   Name = mistake.NAME
                                               }).ToList()
                                           };

                        Template.Techniques = testTechnics.ToList();
                        // Stored names are HTML-encoded; decoding turns, for example, "&amp;" back
                        // into "&".
                        Template.NAME = HttpUtility.HtmlDecode(Template.NAME);
                    }

                    return Ok(new { TestModel = testModels, Center = centers, Instructors = instructors });
                }
                else
                {
                    // Reached when no instructor row matches InsId.
                    return BadRequest("Center Not Found");
                }
            }
            catch (Exception error)
            {
                // Any exception, including a missing claim, becomes a bare 400.
                return BadRequest();
            }


        }
        [HttpPost]
        [Route("AddNewTest")]
        public IHttpActionResult addNewTest([FromBody] List<AddTest> NewTest)
        {
            // a test is copied whole or not at all
            var transaction = contex.Database.BeginTransaction();
            // The transaction spans the whole request list, so every SaveChanges below runs inside
            // it: generated ids are usable at once, but nothing is committed until every entry has
            // been copied.
            try
            {
                //*****  These variables store the test id, center id and instructor id. Used when creating new tests.*/
                List<NewTest> newTests = new List<NewTest>();
                foreach (var newtest in NewTest)
                {
                    //*****  Retrieve the template test and add it to the data context as a copy. *****/
                    var editTemplateTest = contex.km_tests.Where(r => r.ID == newtest.TestId).FirstOrDefault();

                    // Marking the tracked template Added makes SaveChanges insert a new row with
                    // the template's values instead of updating the template, which stays
                    // untouched. From here on this object represents the new test. An unknown
                    // TestId gives null, Entry throws, and the whole batch rolls back.
                    contex.Entry(editTemplateTest).State = System.Data.Entity.EntityState.Added;

                    editTemplateTest.ID = 0;
                    editTemplateTest.CENTER = newtest.CenterId;

                    editTemplateTest.IS_ARCH = false;
                    editTemplateTest.FREE_TEXT = "";
                    editTemplateTest.IS_TEMP = false;
                    editTemplateTest.STATUS = 1;
                    editTemplateTest.DATE_CREATED = DateTime.Now;

                    // Saving now fills editTemplateTest.ID with the new test's key, which the test
                    // data, levels and instructor link below need.
                    contex.SaveChanges();



                    // A name and description row for the new test, in the requested language only.
                    KravMagaMobile.DAL.km_test_data TestData = new KravMagaMobile.DAL.km_test_data();
                    TestData.LANG = newtest.Lang;
                    TestData.NAME = editTemplateTest.NAME;
                    TestData.TEST_ID = editTemplateTest.ID;
                    TestData.DESCRIPTION = editTemplateTest.DESCRIPTION;

                    contex.km_test_data.Add(TestData);
                    contex.SaveChanges();

                    // Queried by newtest.TestId, which still holds the template id, so these are
                    // the template's levels.
                    List<KravMagaMobile.DAL.km_test_levels> TempTestLevels = contex.km_test_levels.Where(r => r.TEST_ID == newtest.TestId).OrderBy(r => r.SORT).ToList();

                    // Copies are renumbered 1, 2, 3 in template order. Example: template sorts 2,
                    // 5, 9 become 1, 2, 3.
                    int sort = 1;

                    foreach (var TempTestLevel in TempTestLevels)
                    {

                        // The template level id must be kept before the re-added entity is saved,
                        // because TempTestLevel.ID is then used as the copy's id for its text and
                        // mistakes.
                        int TemplateLevelID = TempTestLevel.ID;
                        contex.Entry(TempTestLevel).State = System.Data.Entity.EntityState.Added;

                        TempTestLevel.TEST_ID = editTemplateTest.ID;
                        TempTestLevel.SORT = sort;
                        // TEMPLATE_ID links each copied level back to its source level.
                        TempTestLevel.TEMPLATE_ID = TemplateLevelID;

                        contex.SaveChanges();

                        // Level text is copied only for the requested language, by the same Added
                        // trick; if none exists the level is copied without text.
                        KravMagaMobile.DAL.km_test_level_data td = contex.km_test_level_data.FirstOrDefault(p => p.TEST_LEVEL_ID == TemplateLevelID && p.LANG == newtest.Lang);
                        if (td != null)
                        {
                            contex.Entry(td).State = System.Data.Entity.EntityState.Added;
                            td.TEST_LEVEL_ID = TempTestLevel.ID;
                        }
                       

                        contex.SaveChanges();







                        // Inner join of the template level's mistakes with their text in the
                        // requested language, so a mistake lacking text in that language is not
                        // copied. It is materialized before the loop because the loop adds to the
                        // same tables.
                        var ExistingLevelFailsAndData = contex.km_test_level_fails.Join(contex.km_test_level_fail_data, r => r.ID, d => d.TEST_LEVEL_FAIL_ID, (r, d) => new { r, d }).Where(h => h.r.TEST_LEVEL_ID == TemplateLevelID && h.d.LANG == newtest.Lang).OrderBy(h => h.r.SORT).ToList().Select(h =>
                          new { LevelFail = h.r, LevelFailData = h.d }).ToList();

                        // Mistake order restarts at 1 for each level, in the template's SORT
                        // order.
                        int sortTestLevel = 1;
                        foreach (var TemplateLevelFails in ExistingLevelFailsAndData)
                        {
                            int TemplateLevelFailID = TemplateLevelFails.LevelFail.ID;

                            KravMagaMobile.DAL.km_test_level_fails LevelFailReplica = new KravMagaMobile.DAL.km_test_level_fails();
                            LevelFailReplica.NAME = TemplateLevelFails.LevelFail.NAME;
                            LevelFailReplica.TEST_LEVEL_ID = TempTestLevel.ID;
                            LevelFailReplica.SORT = sortTestLevel;
                            LevelFailReplica.TEMPLATE_ID = TemplateLevelFailID;
                            contex.km_test_level_fails.Add(LevelFailReplica);
                            // Saved before creating the text row so LevelFailReplica.ID holds the
                            // new key.
                            contex.SaveChanges();

                            KravMagaMobile.DAL.km_test_level_fail_data LevelFailReplicaData = new KravMagaMobile.DAL.km_test_level_fail_data();
                            LevelFailReplicaData.LANG = TemplateLevelFails.LevelFailData.LANG;
                            LevelFailReplicaData.NAME = TemplateLevelFails.LevelFailData.NAME;
                            LevelFailReplicaData.TEST_LEVEL_FAIL_ID = LevelFailReplica.ID;
                            contex.km_test_level_fail_data.Add(LevelFailReplicaData);
                            contex.SaveChanges();
                            sortTestLevel++;
                        }
                        sort++;
                    }

                    contex.SaveChanges();
                    //********** Set Date ***********/
                    if (editTemplateTest != null)
                        SetTestDate(newtest, editTemplateTest);
                    //*****  Create a new km_test_instructor record and add the new test to it. */
                    KravMagaMobile.DAL.km_test_instructor ti = new KravMagaMobile.DAL.km_test_instructor();
                    // Links the new test to its center and instructor.
                    ti.CENTER = newtest.CenterId;
                    ti.INSTRUCTOR_ID = newtest.InstructorId;
                    ti.TEST_ID = editTemplateTest.ID;
                    contex.km_test_instructor.Add(ti);
                    contex.SaveChanges();

                    // Returned so the caller learns the generated test id for each requested copy,
                    // in request order.
                    newTests.Add(new NewTest() { TestId = editTemplateTest.ID, CenterId = newtest.CenterId, InstructorId = newtest.InstructorId });
                }

                // Commit happens only after every entry succeeded.
                transaction.Commit();
                return Ok(newTests);

            }
            catch (Exception e)
            {
                // Any failure in any entry undoes all copies of the request and returns a bare
                // 400.
                transaction.Rollback();
                return BadRequest();

            }

        }



        /// <summary>
        /// Releases the shared context when the framework disposes the controller.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                contex.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Models

        private void SetTestDate(AddTest NewTest, km_tests Test)
        {
            // Month arrives zero-based: 0 becomes January and 11 December. Month 12 or an invalid
            // day makes DateTime throw, which inside addNewTest rolls back the batch.
            Test.TEST_DATE = new DateTime(NewTest.Year, NewTest.Month + 1, NewTest.Day);
            contex.SaveChanges();
        }
        /// <summary>
        /// Bundles an instructor, a test and its center/country view row.
        /// </summary>
        public class Test_Data
        {
            public KravMagaMobile.Models.Instructor km_instructor { get; set; }
            public KravMagaMobile.Models.Tests km_test { get; set; }
            public v_centerscountries LocationData { get; set; }

        }
        /// <summary>
        /// Aggregate shape for a test in progress: levels, per-level results, attendance and the
        /// current level position.
        /// </summary>
        public class Test
        {
            public List<TestLevels> TestLevels { get; set; }
            public List<TestStudentResult> StudentResults { get; set; }
            public int CurrentLevel { get; set; }
            public bool LastLevel { get; set; }
            public List<KravMagaMobile.Models.Levels> LevelsData { get; set; }
            public Test_Data TestData { get; set; }
            public List<TestStudents> TestStudents { get; set; }
            public List<KravMagaMobile.Models.Level> AttendensLevels { get; set; }
            public List<KravMagaMobile.ModelView.TestStudentsViewModel> AttendensList { get; set; }
            public int LastAddedStudent { get; set; }
        }
        public class TestLevels
        {

            public int LevelId { get; set; }
            public string LevelName { get; set; }
            public string LevelCode { get; set; }
            public string Header { get; set; }
            public List<Results> StudentResult { get; set; }
            public List<km_Test_Level_Fails> LevelFails { get; set; }

        }

        public class TestStudentResult
        {
            public int LevelId { get; set; }
            public List<Results> StudentResults { get; set; }
        }
        public class StudentResults
        {
            public km_test_student_results StudentResult { get; set; }
        }
        /// <summary>
        /// One student's result on one level; the nullable fields stay null when no result row
        /// exists.
        /// </summary>
        public class Results
        {
            public int? ID { get; set; }
            public int? PASSED { get; set; }
            public int? TEST_LEVEL_FAIL_ID { get; set; }
            public int SID { get; set; }
            public int STUDENT_ID { get; set; }
            public bool FAIL { get; set; }
            public Boolean? LOCKED { get; set; }
            public string FREE_TEXT { get; set; }
            public string FAIL_FREE_TEXT { get; set; }
            public bool PRESENT { get; set; }
            public string NAME { get; set; }
            public bool FAIL_LEVEL { get; set; }
            public List<FileData> FILES { get; set; }
        }

        public class km_Test_Levels
        {
            /// <summary>
            /// Copies the entity's columns but takes NAME from the caller, so the caller supplies
            /// the language-specific name.
            /// </summary>
            public km_Test_Levels(km_test_levels Level, string Name)
            {
                ID = Level.ID;
                TEST_ID = Level.TEST_ID;
                NAME = Name;
                DESCRIPTION = Level.DESCRIPTION;
                STATUS = Level.STATUS;
                CODE = Level.CODE;
                RATE = Level.RATE;
                HEAD = Level.HEAD;
                PROD_ID = Level.PROD_ID;
                IS_NEW = Level.IS_NEW;
                SORT = Level.SORT;
                TEMPLATE_ID = Level.TEMPLATE_ID;
            }
            public int ID { get; set; }
            public int TEST_ID { get; set; }
            public int? TEMPLATE_ID { get; set; }
            public string NAME { get; set; }
            public string DESCRIPTION { get; set; }
            public bool STATUS { get; set; }
            public string CODE { get; set; }
            public float RATE { get; set; }
            public string HEAD { get; set; }
            public int PROD_ID { get; set; }
            public bool IS_NEW { get; set; }
            public int SORT { get; set; }
        }

        public class km_Test_Level_Fails
        {
            /// <summary>
            /// Parameterless form leaves every field at its default.
            /// </summary>
            public km_Test_Level_Fails()
            {

            }
            /// <summary>
            /// Like km_Test_Levels, NAME comes from the caller; ORD is not set and stays 0.
            /// </summary>
            public km_Test_Level_Fails(km_test_level_fails LevelFail, string Name)
            {
                ID = LevelFail.ID;
                TEST_LEVEL_ID = LevelFail.TEST_LEVEL_ID;
                NAME = Name;
                SORT = LevelFail.SORT;
                TEMPLATE_ID = LevelFail.TEMPLATE_ID;
            }
            public int ID { get; set; }
            public int TEST_LEVEL_ID { get; set; }
            public int? TEMPLATE_ID { get; set; }
            public string NAME { get; set; }
            public sbyte ORD { get; set; }
            public int SORT { get; set; }
        }

        public class TestStudents
        {
            public KravMagaMobile.Models.Student km_students { get; set; }
            public KravMagaMobile.Models.Level km_levels { get; set; }
            public KravMagaMobile.Models.Test_Student km_test_students { get; set; }

        }
        /// <summary>
        /// One entry of the addNewTest request body: which template to copy, for which center and
        /// instructor, on which date.
        /// </summary>
        public class AddTest
        {
            public int TestId { get; set; }
            public int CenterId { get; set; }
            public int InstructorId { get; set; }
            public int Day { get; set; }
            public int Month { get; set; }
            public int Year { get; set; }
            private int lang;
            /// <summary>
            /// The attribute is only metadata; the getter enforces the default. Zero or negative
            /// gives 1, e.g. 0 reads as 1, while 2 stays 2.
            /// </summary>
            [System.ComponentModel.DefaultValue(1)]
            public int Lang
            {
                get
                {
                    if (lang > 0)
                        return lang;
                    else
                        return 1;
                }
                set
                {
                    lang = value;
                }
            }
        }
        /// <summary>
        /// Response entry for addNewTest, carrying the generated test id.
        /// </summary>
        public class NewTest
        {
            public int TestId { get; set; }
            public int CenterId { get; set; }
            public int InstructorId { get; set; }
        }
        /// <summary>
        /// File link and type attached to a result in Results.FILES.
        /// </summary>
        public class FileData
        {
            public string FILEURL { get; set; }
            public string FILETYPE { get; set; }
        }
        #endregion
    }
}
