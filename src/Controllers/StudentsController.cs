/*
 * Serves a mobile client for instructors over Web API: reference lists, password reset by e-mailed
 * token, upload of students, per-level test results and test status from the device, e-mailed
 * result reports, and student groups. Some actions query the Entity Framework context directly
 * while others delegate to the injected IStudents, IGroups and ITests services. A reset token is
 * built by NewPasswordToken and EnryptString, sent inside a link, and later opened by
 * DecryptString in the two reset actions, which cut six characters from each end to recover the
 * user name. The server ids returned by the student sync actions are test-student ids, which is
 * the key that SyncStudentsResults groups and stores results under and that SendStudentsEmail
 * reads back. The context and the MySQL connection belong to one controller instance and are
 * released in Dispose.
 */
using KravMagaMobile.BLL.Models;
using KravMagaMobile.BLL.Services.interfaces;
using KravMagaMobile.DAL;
using KravMagaMobile.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Security.Claims;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Http;
using System.Web.Configuration;
using Newtonsoft.Json;
using System.Net.Http.Headers;
using System.IO;
using System.Security.Cryptography;

namespace KravMagaMobile.Controllers
{
    /// <summary>
    /// Every route below is relative to this prefix, so for example students/levels is served at
    /// api/students/levels.
    /// </summary>
    [RoutePrefix("api")]
    public class StudentsController : ApiController
    {
        /// <summary>
        /// These services are supplied by the constructor; the group, test-info and v2 sync actions
        /// go through them instead of contex.
        /// </summary>
        private readonly ITests tests;
        private readonly IStudents students;
        private readonly IGroups groups;
        /// <summary>
        /// One Entity Framework context per controller instance, shared by every action that
        /// queries tables directly and disposed in Dispose.
        /// </summary>
        KravMagaEntities contex = new KravMagaEntities();
        /// <summary>
        /// In this class only SaveResultsInTELNETRO opens this connection; it is created in the
        /// constructor and disposed with the controller.
        /// </summary>
        public MySqlConnection _connection;
        /// <summary>
        /// Connection string for _connection; Convert Zero Datetime=True makes the MySQL driver
        /// return zero dates as DateTime.MinValue instead of throwing.
        /// </summary>
        public string mySqlconnectionString = "server=db.example;port=3306;user id=<db-user>;password=<db-password>;database=<db-name>;Convert Zero Datetime=True;";
        /// <summary>
        /// Read when the controller is built, so a missing FilePath setting makes ToString throw
        /// and no action can run; SaveFileForResults appends file names directly, so the value must
        /// end with a path separator.
        /// </summary>
        public string filepath = WebConfigurationManager.AppSettings["FilePath"].ToString();
        public StudentsController(IStudents students, IGroups groups, ITests tests)
        {
            this.students = students;
            this.groups = groups;
            this.tests = tests;
            // On a freshly built instance the field is always null, so each controller gets its
            // own unopened connection.
            if (_connection == null)
            {
                _connection = new MySqlConnection(mySqlconnectionString);
            }
        }

        [HttpGet]
        [Authorize]
        [Route("students/levels")]
        public IHttpActionResult GetLevels()
        {
            // The whole result comes from IStudents.GetLevels.
            return Ok(students.GetLevels());
        }

        [HttpGet]
        [Authorize]
        [Route("students/countries")]
        public IHttpActionResult GetCountries()
        {
            // Select(s => s) is an identity projection, and the query is not run here; it is
            // enumerated when the Ok content is serialized.
            var c = contex.v_countries.Select(s => s);
            return Ok(c);
        }

        [HttpGet]
        [Route("master/forgetPassword")]
        public IHttpActionResult GetForgetPassword([FromUri]string userName)
        {
            // The SMTP settings are read on every request: a missing string setting makes ToString
            // throw, while a missing Port or EnableSSL becomes 0 or false through Convert.
            var from = WebConfigurationManager.AppSettings["SMTP_UserName"].ToString();
            var password = WebConfigurationManager.AppSettings["SMTP_Password"].ToString();
            var fromEmail = WebConfigurationManager.AppSettings["FromEmail"].ToString();

            var host = WebConfigurationManager.AppSettings["EmailHost"].ToString();
            int port = Convert.ToInt32(WebConfigurationManager.AppSettings["Port"]);
            bool ssl = Convert.ToBoolean(WebConfigurationManager.AppSettings["EnableSSL"]);
            var resetUrl = WebConfigurationManager.AppSettings["ResetPasswordUrl"].ToString();
            var userTockenResponse = new TockenStatus();
            // The first v_users row whose USERNAME matches exactly is used.
            var user = contex.v_users.FirstOrDefault(s => s.USERNAME == userName);
            // A user without an e-mail address gets the same failure reply as an unknown name, and
            // no token is made.
            if (user == null || string.IsNullOrEmpty(user.EMAIL))
            {
                userTockenResponse.Status = false;
                userTockenResponse.msg = "User not available, We Could not send mail to user";
            }
            else
            {
                // The base64 token from NewPasswordToken replaces the {token} placeholder in
                // ResetPasswordUrl below.
                var enryptedToken = NewPasswordToken(user.USERNAME);
                MailMessage mail = new MailMessage();
                // The client starts with only the host; port, credentials, delivery method and SSL
                // are set below before Send.
                SmtpClient client = new SmtpClient(host);
                mail.IsBodyHtml = true;
                //From Email Id  
                mail.From = new MailAddress(fromEmail);
                //To Email Id  
                mail.To.Add(user.EMAIL);
                mail.Subject = "Reset Password";
                mail.Body = "<html><head><title>Password Reset</title></head><body><p>Hello " + user.F_NAME + ",</p><p>You have requesed for reset the password. </p><p>Please Click on below link.</p><p><a href='" + resetUrl.Replace("{token}", enryptedToken) + "'>Click Here</a></p><p>Regards,Admin</p></body></html>";
                client.Port = port; // Port  
                client.UseDefaultCredentials = false;
                client.Credentials = new System.Net.NetworkCredential(from, password);
                client.DeliveryMethod = SmtpDeliveryMethod.Network;
                client.EnableSsl = ssl;
                // Send errors are caught and returned as Status false with the exception message;
                // every branch of this action answers HTTP 200, so callers must read Status.
                try
                {
                    client.Send(mail);
                    userTockenResponse.Status = true;
                    userTockenResponse.msg = "Reset password link sent on user's email.";
                }
                catch (System.Exception ex)
                {
                    userTockenResponse.Status = false;
                    userTockenResponse.msg = "Server error, Please try again " + ex.Message.ToString();
                }
            }
            return Ok(userTockenResponse);
        }


        [HttpGet]
        [Route("master/v2/forgetPassword")]
        public IHttpActionResult SendPasswordOnEmail([FromUri]string userName)
        {
            var result = new TockenStatus();
            try
            {
                var from = WebConfigurationManager.AppSettings["SMTP_UserName"].ToString();
                var password = WebConfigurationManager.AppSettings["SMTP_Password"].ToString();
                var fromEmail = WebConfigurationManager.AppSettings["FromEmail"].ToString();

                var host = WebConfigurationManager.AppSettings["EmailHost"].ToString();
                int port = Convert.ToInt32(WebConfigurationManager.AppSettings["Port"]);
                bool ssl = Convert.ToBoolean(WebConfigurationManager.AppSettings["EnableSSL"]);
                var resetUrl = WebConfigurationManager.AppSettings["ResetPasswordUrl"].ToString();
                // Unlike the v1 action, this one does not check for an empty address: new
                // MailAddress throws on a null or empty EMAIL, and the outer catch reports it.
                var user = contex.v_users.FirstOrDefault(s => s.USERNAME == userName);
                if (user == null)
                {
                    result.Status = false;
                    result.msg = "User not available, We Could not send mail to user";
                    return Ok(result);
                }
                else
                {
                    MailAddress fromMailAddress = new MailAddress(fromEmail);
                    MailAddress toMailAddress = new MailAddress(user.EMAIL);
                    MailMessage message = new MailMessage(fromMailAddress, toMailAddress);
                    // The parameterless constructor picks up any configured mail defaults, but the
                    // host, port, SSL and credentials set below take their place.
                    SmtpClient smtpClient = new SmtpClient();

                    message.IsBodyHtml = true;
                    message.Subject = "KravMaga - Forgot Password";
                    message.Body = "<html><head><title>Forgot Password</title></head><body><p>Hello " + user.F_NAME + ",</p><p>You have requesed for the password. </p><p>Please Click on below link to reset it.</p><p><a href='" + resetUrl.Replace("{token}", NewPasswordToken(user.USERNAME)) + "'>Click Here</a></p><p>Regards,Admin</p></body></html>";
                    smtpClient.Port = port;
                    smtpClient.Host = host;
                    smtpClient.EnableSsl = ssl;
                    smtpClient.Credentials = new System.Net.NetworkCredential(from, password);
                    try
                    {
                        smtpClient.Send(message);
                        result.Status = true;
                        result.msg = "User available, Reset password link sent on user's email.";
                    }
                    catch (SmtpFailedRecipientsException ex)
                    {
                        // Each failed recipient is handled in turn. A busy or unavailable mailbox
                        // leads to one resend after a blocking five-second wait, and any other
                        // status records the failing address. Because the resend runs inside this
                        // catch block, an exception from it goes to the outer catch, not to the
                        // sibling catch below.
                        for (int i = 0; i < ex.InnerExceptions.Length; i++)
                        {
                            SmtpStatusCode status = ex.InnerExceptions[i].StatusCode;
                            if (status == SmtpStatusCode.MailboxBusy || status == SmtpStatusCode.MailboxUnavailable)
                            {
                                result.Status = false;
                                // result.msg starts as null, and string concatenation treats null
                                // as empty, so the first time through this yields just the retry
                                // text.
                                result.msg = result.msg + "Delivery failed - retrying in 5 seconds.";
                                System.Threading.Thread.Sleep(5000);
                                smtpClient.Send(message);
                                result.Status = true;
                                result.msg = "User available, Reset password link sent on user's email.";
                            }
                            else
                            {
                                result.Status = false;
                                result.msg = "Failed to deliver message to " + ex.InnerExceptions[i].FailedRecipient;
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        result.Status = false;
                        // ex.ToString() puts the exception type, message and stack trace into the
                        // reply text.
                        result.msg = "Exception caught in RetryIfBusy(): " + ex.ToString();
                    }
                    return Ok(result);
                }
            }
            catch (System.Exception ex)
            {
                result.Status = false;
                result.msg = "Exception caught in RetryIfBusy(): " + ex.ToString();
                return Ok(result);
            }
        }

        [HttpPost]
        [Route("master/ResetPassword")]
        public IHttpActionResult PostResetPassword(ResetPassword resetPassword)
        {
            // DecryptString yields the padded user name, or an empty string for a token that is
            // malformed, tampered with or more than a day old.
            var checkToken = DecryptString(resetPassword.passwordToken);
            // Removes the six-digit number from each end: Skip(6) drops the first six characters,
            // then reversing and skipping six drops the last six. For example, "123456alice123456"
            // gives "alice", and an empty string stays empty.
            var userName = new string(checkToken.Skip(6).Reverse().Skip(6).Reverse().ToArray());
            // Only km_instructors is searched here; the v2 action also covers managers.
            var user = contex.km_instructors.FirstOrDefault(p => p.USERNAME == userName);
            if (user != null)
            {
                // This fetches the same tracked entity again; setting its state to Modified makes
                // SaveChanges write every column, not just PASSWORD.
                var userdata = contex.km_instructors.FirstOrDefault(s => s.USERNAME == userName);
                userdata.PASSWORD = resetPassword.newPassword;
                contex.km_instructors.Attach(userdata);
                contex.Entry(userdata).State = System.Data.Entity.EntityState.Modified;
                contex.SaveChanges();

            }
            // The reply is 200 with no body whether or not a user was found or the token was
            // accepted.
            return Ok();
        }

        [HttpPost]
        [Route("master/v2/ResetPassword")]
        public IHttpActionResult ResetPasswordV2(ResetPassword resetPassword)
        {
            var checkToken = DecryptString(resetPassword.passwordToken);
            var userName = new string(checkToken.Skip(6).Reverse().Skip(6).Reverse().ToArray());
            // The v_users row decides the table: USERTYPE "Instructor" updates km_instructors, and
            // any other type updates km_managers.
            var user = contex.v_users.FirstOrDefault(s => s.USERNAME == userName);
            if (user != null)
            {
                if (user.USERTYPE == "Instructor")
                {
                    // If the chosen table has no row for this name, userdata is null and the next
                    // line throws, which this action does not catch.
                    var userdata = contex.km_instructors.FirstOrDefault(s => s.USERNAME == userName);
                    userdata.PASSWORD = resetPassword.newPassword;
                    contex.km_instructors.Attach(userdata);
                    contex.Entry(userdata).State = System.Data.Entity.EntityState.Modified;
                    contex.SaveChanges();
                }
                else
                {
                    var userdata = contex.km_managers.FirstOrDefault(s => s.USERNAME == userName);
                    userdata.PASSWORD = resetPassword.newPassword;
                    contex.km_managers.Attach(userdata);
                    contex.Entry(userdata).State = System.Data.Entity.EntityState.Modified;
                    contex.SaveChanges();
                }
                contex.SaveChanges();
            }
            else
            {
                // An unknown user name, including the empty name from a rejected token, gives 400
                // with this text.
                return BadRequest("User not available");
            }
            return Ok("Password reset successfully");
        }

        [HttpPost]
        [Authorize]
        [Route("sync/SyncNewStudent")]
        public IHttpActionResult PostSyncNewStudent([FromBody]List<NewStudent> Students)
        {
            try
            {
                var result = new List<StudentID>();
                foreach (var Student in Students)
                {
                    // A test-student row with the same test and shirt number counts as already
                    // synced, so a repeated upload returns the existing id instead of adding a
                    // duplicate student.
                    var check = contex.km_test_student.FirstOrDefault(p => p.TEST_ID == Student.TESTID && p.SHIRT_NUM == Student.SHIRT_NUM);
                    if (check == null)
                    {
                        var info = new km_students();
                        info.COUNTRY = Student.COUNTRY;
                        info.EMAIL = Student.EMAIL;
                        info.F_NAME = Student.F_NAME;
                        // Only an empty last name becomes "A"; a null L_NAME is stored as null.
                        if (Student.L_NAME == "")
                        {
                            Student.L_NAME = "A";
                        }
                        info.L_NAME = Student.L_NAME;
                        info.LEVEL = Student.LEVEL;
                        // The device does not send these columns, so they get empty strings, zero,
                        // and the current time as DOB.
                        info.P_ID = "";
                        info.TEL1 = "";
                        info.ADDRESS = "";
                        info.COMMENT = "";
                        info.DIRECT_ID = 0;
                        info.INST_EMAIL = "";
                        info.INST_NAME = "";
                        info.MY_KEY = "";
                        info.KEY_BY = "";
                        info.DEFAULT_EMAIL = Student.DEFAULT_EMAIL;
                        info.DOB = DateTime.Now;
                        contex.km_students.Add(info);
                        // Saving here gives info.ID its generated key, which the test-student row
                        // below needs as STUDENT_ID.
                        contex.SaveChanges();

                        var teststudent = new km_test_student();
                        teststudent.STUDENT_ID = info.ID;
                        teststudent.TEST_ID = Student.TESTID;
                        teststudent.PRESENT = Student.PRESENT ? 1 : 0;
                        teststudent.FAIL = Student.FAIL;
                        teststudent.FREE_TEXT = Student.FREE_TEXT;
                        teststudent.INST_EMAIL = "";
                        teststudent.INST_NAME = "";
                        // A missing shirt number is stored as 1.
                        teststudent.SHIRT_NUM = Student.SHIRT_NUM.HasValue ? Student.SHIRT_NUM.Value : 1;
                        teststudent.SENT_EMAIL = false;
                        contex.km_test_student.Add(teststudent);
                        contex.SaveChanges();
                        // ServerId is the km_test_student id, not the km_students id, and it is
                        // paired with the device's own LOCALID.
                        result.Add(new StudentID { LocalId = Student.LOCALID, ServerId = teststudent.ID });
                    }
                    else
                    {
                        result.Add(new StudentID { LocalId = Student.LOCALID, ServerId = check.ID });
                    }
                }

                return Ok(result);
            }
            catch (Exception ex)
            {
                // Any failure returns 400 with no detail. Students earlier in the list stay
                // stored, because each one is committed by its own SaveChanges calls.
                return BadRequest();
            }
        }

        [HttpPost]
        [Authorize]
        [Route("v2/sync/SyncNewStudent")]
        public IHttpActionResult PostSyncNewStudentV2([FromBody]SyncStudentInTest test)
        {
            try
            {
                var newStudents = new List<StudentInfo>();
                var result = new List<StudentID>();
                var testData = tests.GetTest(test.TestId);
                var instructorId = 0;
                // The instructor id comes from the numeric "sub" claim. A non-numeric value leaves
                // 0, and a missing claim throws inside this try, which swallows the exception and
                // also leaves 0.
                try
                {
                    ClaimsIdentity identity = (ClaimsIdentity)RequestContext.Principal.Identity;
                    int.TryParse(identity.Claims.FirstOrDefault(p => p.Type == "sub").Value, out instructorId);
                }
                catch (Exception ex)
                {

                }

                // If the test is not found, nothing is written and the reply is 200 with an empty
                // list.
                if (testData != null)
                {
                    if (test.StudentInfo != null && test.StudentInfo.Count > 0)
                    {
                        // Entries with a positive StudentId are linked as they are, entries with
                        // StudentId 0 are created first, and negative ids fall into neither list
                        // and are dropped.
                        newStudents.AddRange(test.StudentInfo.Where(x => x.StudentId > 0).ToList());
                        var studentsToCreate = test.StudentInfo.Where(x => x.StudentId == 0).ToList();
                        if (studentsToCreate != null && studentsToCreate.Count > 0)
                        {
                            foreach (var student in studentsToCreate)
                            {
                                var newStudent = new StudentDTO
                                {
                                    CountryId = student.Country,
                                    Email = student.Email,
                                    FirstName = student.FirstName,
                                    LastName = student.LastName,
                                    LevelId = student.Level,
                                    DefautEmail = student.DefaultEmail,
                                    INSTRUCTORID = instructorId
                                };
                                // AddStudent returns the new student id, which is tagged with the
                                // signed-in instructor.
                                var newStudentId = students.AddStudent(newStudent);

                                // Writing the new id back onto the incoming object lets the
                                // linking loop below treat it like an existing student.
                                student.StudentId = newStudentId;
                                newStudents.Add(student);
                            }
                        }
                    }

                    // Distinct removes entries that StudentInfo's equality considers the same.
                    newStudents = newStudents.Distinct().ToList();
                    if (newStudents.Count > 0)
                    {
                        foreach (var student in newStudents)
                        {

                            var testStudent = new TestStudent();
                            testStudent.Fail = student.Fail;
                            testStudent.FreeText = student.FreeText;
                            testStudent.InstEmail = "";
                            testStudent.InstName = "";
                            testStudent.Present = student.Present;
                            testStudent.SentEmail = false;
                            testStudent.ShirtNum = student.ShirtNum.HasValue ? student.ShirtNum.Value : 1;
                            testStudent.StudentId = student.StudentId;
                            testStudent.TestId = test.TestId;
                            // AddUpdateStudent returns the test-student id that goes back to the
                            // device as ServerId for this LocalId.
                            var testStudentId = tests.AddUpdateStudent(testStudent);
                            result.Add(new StudentID { LocalId = student.LocalId, ServerId = testStudentId });
                        }
                    }                    
                }

                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest();
            }
        }

        [HttpPost]
        [Authorize]
        [Route("sync/SyncStudentsResults")]
        public IHttpActionResult PostSyncStudentsResults(List<SyncStudentResult> StudentResults)
        {
            try
            {
                // Grouping by test-student id lets the student's overall fail flag be settled
                // once, before that student's per-level rows are written.
                var groupByStudent = StudentResults.GroupBy(x => x.TEST_STUDENT_ID).ToList();
                foreach (var student in groupByStudent)
                {
                    var studentResult = student.ToList();
                    // An unknown test-student id skips the flag update, but the loop below still
                    // writes that student's results.
                    var student_info = contex.km_test_student.FirstOrDefault(p => p.ID == student.Key);
                    if (student_info != null)
                    {

                        // The flag is only ever set to true here, never cleared. The first result
                        // with FAIL true supplies FREE_TEXT, and a null text is stored as empty.
                        var failStudent = studentResult.FirstOrDefault(x => x.FAIL.HasValue && x.FAIL.Value);
                        if (failStudent != null)
                        {
                            student_info.FAIL = true;
                            if (failStudent.FAIL_FREE_TEXT != null)
                            {
                                student_info.FREE_TEXT = failStudent.FAIL_FREE_TEXT;
                            }
                            else
                            {
                                student_info.FREE_TEXT = "";
                            }
                        }
                        contex.SaveChanges();
                    }
                    foreach (var item in studentResult)
                    {                        
                        bool isExistRecord = false;
                        // A result is matched by test, level and test-student id. A match is
                        // overwritten in place and anything else is added as a new row, so syncing
                        // the same level again updates it instead of duplicating it.
                        var check_result = contex.km_test_student_results.Where(r => r.TEST_ID == item.TESTID && r.TEST_LEVEL_ID == item.LEVELID && r.TEST_STUDENT_ID == item.TEST_STUDENT_ID).FirstOrDefault();
                        if (check_result == null)
                        {
                            check_result = new km_test_student_results();
                        }
                        else
                        {
                            isExistRecord = true;
                        }
                        check_result.TEST_ID = item.TESTID;
                        // PASSED arrives as an int, and only the value 1 counts as passed.
                        check_result.PASSED = (item.PASSED == 1);
                        // A missing fail-reason id is stored as 0.
                        if (item.TEST_LEVEL_FAIL_ID.HasValue)
                            check_result.TEST_LEVEL_FAIL_ID = item.TEST_LEVEL_FAIL_ID.Value;
                        else
                            check_result.TEST_LEVEL_FAIL_ID = 0;
                        check_result.TEST_STUDENT_ID = item.TEST_STUDENT_ID;
                        check_result.TEST_LEVEL_ID = item.LEVELID;
                        if (item.FREE_TEXT != null)
                        {
                            check_result.FREE_TEXT = item.FREE_TEXT;
                        }
                        else
                        {
                            check_result.FREE_TEXT = "";
                        }
                        // Null LOCKED or FAIL values are stored as false.
                        check_result.LOCKED = (item.LOCKED.HasValue && item.LOCKED.Value);
                        check_result.FAIL = item.FAIL.HasValue && item.FAIL.Value;
                        if (!isExistRecord)
                        {
                            contex.km_test_student_results.Add(check_result);
                        }
                        // Saving before the files gives a new row its ID, which the file rows
                        // refer to as RESULT_ID.
                        contex.SaveChanges();

                        // Added for save File
                        if(item.FILES != null && item.FILES.Count > 0)
                        {
                            // SaveFileForResults returns "OK" or an exception message. On failure
                            // the request ends with 400 and that message, while rows and files
                            // saved for earlier items remain.
                            var saved = SaveFileForResults(item.FILES, check_result.ID);
                            if (saved != "OK")
                            {
                                return BadRequest(saved);
                            }
                        }
                    }

                }
                return Ok();
            }
            catch (Exception ex)
            {
                // SaveChanges errors are wrapped in other exceptions, so up to two inner messages
                // are joined to the outer one with "---" in the 400 reply.
                var inner = ex.InnerException;
                var innerMessage = inner != null ? inner.Message : "";
                var innerInnerMessage = (inner != null && inner.InnerException != null) ? inner.InnerException.Message : "";
                return BadRequest(ex.Message + "---" + innerMessage + "---" + innerInnerMessage);
            }
        }

        [HttpPost]
        [Authorize]
        [Route("sync/SyncTestStatus")]
        public IHttpActionResult PostSyncTestStatus([FromBody]SyncTestStatus Status)
        {
            try
            {
                var test = contex.km_tests.FirstOrDefault(r => r.ID == Status.TestId);
                if (test != null)
                {
                    // LastRow selects status 3, otherwise status 2; an unknown TestId changes
                    // nothing and still gets 200.
                    if (Status.LastRow)
                        test.STATUS = 3;
                    else
                        test.STATUS = 2;
                }
                contex.SaveChanges();

                return Ok();
            }
            catch (Exception ex)
            {
                return BadRequest();
            }
        }

        private static bool IsValidEmail(string email)
        {
            try
            {
                var addr = new System.Net.Mail.MailAddress(email);
                return addr.Address == email;
            }
            catch
            {
                return false;
            }
        }

        [HttpGet]
        [Authorize]
        [Route("sync/SendStudentsEmail/{TestId}")]
        public IHttpActionResult GetSendStudentsEmail(int TestId)
        {
            var from = WebConfigurationManager.AppSettings["SMTP_UserName"].ToString();
            var password = WebConfigurationManager.AppSettings["SMTP_Password"].ToString();
            var fromEmail = WebConfigurationManager.AppSettings["FromEmail"].ToString();

            var host = WebConfigurationManager.AppSettings["EmailHost"].ToString();
            int port = Convert.ToInt32(WebConfigurationManager.AppSettings["Port"]);
            bool ssl = Convert.ToBoolean(WebConfigurationManager.AppSettings["EnableSSL"]);

            // The To2 address is copied on every result mail sent below.
            var To2 = WebConfigurationManager.AppSettings["To2"].ToString();
            try
            {
                // Only students marked present in this test are considered.
                var students = contex.km_test_student.Where(r => r.PRESENT == 1 && r.TEST_ID == TestId).ToList();
                //Read template from file
                FileStream fs = File.OpenRead(HttpContext.Current.Server.MapPath("../../../EmailTemplate.html"));
                StreamReader reader = new StreamReader(fs);
                // The template is read once and then reused for each student, whose #TESTLIST# and
                // #TESTRESULT# placeholders are filled in below.
                string templateText = reader.ReadToEnd();
                fs.Close();
                foreach (var item in students)
                {
                    // A student with a null or unparseable address is skipped, even when their
                    // DEFAULT_EMAIL setting would send the mail to the instructor instead.
                    if (item.km_students.EMAIL != null)
                    {
                        if (IsValidEmail(item.km_students.EMAIL))
                        {

                            // Only levels that are not marked passed are listed, sorted by level
                            // code; each row is shown as Fail or as Mistake depending on its FAIL
                            // flag.
                            var testResult = contex.km_test_student_results.Where(r => r.TEST_STUDENT_ID == item.ID && r.TEST_ID == TestId && r.PASSED != true).OrderBy(r=>r.km_test_levels.CODE).ToList();
                            var fromEmailAdd = string.Empty;
                            var sendEmailAdd = string.Empty;
                            StringBuilder sb = new StringBuilder();
                            // The score starts at 100, and each listed level subtracts its RATE.
                            // For example, levels with rates 7.5 and 10 leave 82.50.
                            float totalPoints = 100;
                            var result = "pass";
                            foreach (var SubItem in testResult)
                            {
                                var reason = SubItem.FREE_TEXT;                                
                                sb.Append("<div style=\"float:left;width:900px;border-bottom:1px solid #B0B2BB;display:table;min-height:50px;color:black!important;\">");
                                sb.Append("<div style=\"float:left;width:301px;border-right:1px solid #B0B2BB;display: table;min-height: 50px;\"><div style=\"display:table-cell;vertical-align:middle;min-height:50px;\">" + SubItem.km_test_levels.CODE + "<div></div>" + SubItem.km_test_levels.NAME + "</div></div>");
                                sb.Append("<div style=\"float:left;width:70px;border-right:1px solid #B0B2BB;min-height:50px;display:table;\"><div style=\"display:table-cell;vertical-align:middle;min-height:50px;\">" + (SubItem.FAIL ? "Fail" : "Mistake") + "</div></div>");
                                // When the result has no free text of its own, the name of its
                                // fail reason is used, and an unknown reason id gives an empty
                                // cell.
                                if (reason == null || reason == "")
                                {
                                    var levelFail = contex.km_test_level_fails.Where(r => r.ID == SubItem.TEST_LEVEL_FAIL_ID).FirstOrDefault();
                                    if(levelFail != null)
                                    {
                                        reason = levelFail.NAME;
                                    }
                                    else
                                    {
                                        reason = "";
                                    }
                                }                                
                                sb.Append("<div style=\"float:left;width:280px;border-right:1px solid #B0B2BB;display:table;min-height: 50px;\"><div style=\"display:table-cell;vertical-align:middle;min-height:50px;\">" + reason + "</div></div>");
                                sb.Append("<div style=\"float:245px;min-height: 50px;display:table;\"><div style=\"min-height:50px;display:table-cell;vertical-align:middle;\">-" + SubItem.km_test_levels.RATE.ToString() + "%</div></div>");
                                sb.Append("</div>");
                                totalPoints -= SubItem.km_test_levels.RATE;
                                // Round-trips the running total through an N2 string so it stays
                                // at two decimals after each subtraction; formatting and parsing
                                // both use the current culture.
                                totalPoints = float.Parse(totalPoints.ToString("N2"));
                            }
                            // A FAIL flag on the test-student forces "fail". Otherwise 85 or more
                            // passes, 80 up to just under 85 gives "pass conditionally", and below
                            // 80 fails. For example, 82.50 gives pass conditionally and 79.50
                            // gives fail.
                            if (item.FAIL)
                            {
                                result = "fail";
                            }
                            else if (totalPoints < 85 && totalPoints >= 80)
                            {
                                result = "pass conditionally";
                            }
                            else if (totalPoints < 80)
                            {
                                result = "fail";
                            }
                            var testResultInfo = item.km_students.F_NAME + " " + item.km_students.L_NAME + " / Total Points: " + totalPoints.ToString("N2") + " - " + result;
                            var sendEmail = "";
                            // Only the first instructor row of the test is used. It gives two more
                            // recipients: its DEFAULT_EMAIL or EMAIL, chosen by
                            // IS_DEFAULT_EMAIL_ENABLE, and its EMAIL.
                            var testInstructor = contex.km_test_instructor.Where(r => r.TEST_ID == TestId).FirstOrDefault();
                            if (testInstructor != null)
                            {
                                if (testInstructor.km_instructors.IS_DEFAULT_EMAIL_ENABLE == true)
                                {
                                    fromEmailAdd = testInstructor.km_instructors.DEFAULT_EMAIL;
                                }
                                else
                                {
                                    fromEmailAdd = testInstructor.km_instructors.EMAIL;
                                }
                                sendEmailAdd = testInstructor.km_instructors.EMAIL;
                            }
                            // A student with DEFAULT_EMAIL true is written to at the instructor's
                            // EMAIL instead of their own, but only when the test has an
                            // instructor.
                            if (item.km_students.DEFAULT_EMAIL != null && item.km_students.DEFAULT_EMAIL == true)
                            {
                                if (testInstructor != null)
                                {
                                    sendEmail = testInstructor.km_instructors.EMAIL;
                                }
                                else
                                {
                                    sendEmail = item.km_students.EMAIL;
                                }
                            }
                            else
                            {
                                sendEmail = item.km_students.EMAIL;
                            }
                            if (!string.IsNullOrEmpty(sendEmail))
                            {
                                // Replace text in Template
                                string msgText = templateText;
                                msgText = msgText.Replace("#TESTLIST#", sb.ToString());
                            msgText = msgText.Replace("#TESTRESULT#", testResultInfo);

                                // A new SmtpClient is made for each student and disposed together
                                // with the message once it is sent.
                                SmtpClient smtpClient = new SmtpClient();
                                smtpClient.Host = host;
                                smtpClient.Port = port;
                                smtpClient.EnableSsl = ssl;
                                smtpClient.Credentials = new System.Net.NetworkCredential(from, password);
                                MailAddress fromMailAddress = new MailAddress(fromEmail);
                                MailAddress toMailAddress = new MailAddress(sendEmail);

                                MailMessage message = new MailMessage(fromMailAddress, toMailAddress);
                                // Although the variable is named as a copy address, both
                                // instructor addresses go into To; only the To2 address is placed
                                // in CC.
                                if (!string.IsNullOrEmpty(sendEmailAdd))
                                {
                                    MailAddress ccMailAddress = new MailAddress(sendEmailAdd);
                                    message.To.Add(ccMailAddress);
                                }

                                if (!string.IsNullOrEmpty(fromEmailAdd))
                                {
                                    MailAddress toMailAddress1 = new MailAddress(fromEmailAdd);
                                    message.To.Add(toMailAddress1);
                                }
                                MailAddress adminMailAddress = new MailAddress(To2);
                                message.CC.Add(adminMailAddress);

                                message.Subject = "KravMaga - your test results";
                            message.IsBodyHtml = true;
                            message.Body = msgText;
                                using (smtpClient)
                                using (message)
                                {
                                    smtpClient.Send(message);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure, such as a single rejected send, ends the loop with 400 and the
                // message; mails already sent to earlier students stay sent.
                return BadRequest(e.Message);
            }
            return Ok();
        }

        [HttpGet]
        [Authorize]
        [Route("getTestResults/{testId}")]
        public IHttpActionResult GetTestResults(int testId, int userId)
        {
            ResultResponseModel resultResponse = new ResultResponseModel();
            try
            {
                // The return value of GetTestInfo is not used, and userId is bound from the query
                // string, not from the token claims. An UnauthorizedAccessException from either
                // call becomes 401, and any other exception becomes 400.
                tests.GetTestInfo(userId, testId, 1);
                resultResponse = tests.GetTestResults(testId);
                
            }
            catch (UnauthorizedAccessException)
            {
                return Unauthorized();
            }
            catch (Exception e)
            {
                return BadRequest(e.Message);
            }
            return Ok(resultResponse);
        }

        #region Students Group
        [HttpGet]
        [Authorize]
        [Route("students/groups")]
        public IHttpActionResult GetGroups()
        {
            ClaimsIdentity identity = (ClaimsIdentity)RequestContext.Principal.Identity;
            int userid = 0;
            // A non-numeric "sub" claim leaves userid at 0, while a missing claim throws here
            // because FirstOrDefault returns null.
            int.TryParse(identity.Claims.FirstOrDefault(p => p.Type == "sub").Value, out userid);

            return Ok(groups.GetGroups(userid));
        }

        [HttpGet]
        [Authorize]
        [Route("students/getgroupbyid/{groupId}")]
        public IHttpActionResult GetGroupdByID([FromUri]int groupId)
        {
            // Only groupId is passed on; unlike the students-by-group action, the caller's id is
            // not.
            return Ok(groups.GetGroupdByID(groupId));
        }

        [HttpGet]
        [Authorize]
        [Route("students/getstudentgroups/{groupId}")]
        public IHttpActionResult GetStudentsGroups([FromUri]int groupId)
        {
            ClaimsIdentity identity = (ClaimsIdentity)RequestContext.Principal.Identity;
            int userid = 0;
            int.TryParse(identity.Claims.FirstOrDefault(p => p.Type == "sub").Value, out userid);
            return Ok(groups.GetStudentsByGroupId(groupId,userid));
        }

        [HttpPost]
        [Authorize]
        [Route("students/creategroup")]
        public IHttpActionResult CreateStudentsGroup([FromBody]Groups group)
        {
            return Ok(groups.CreateGroup(group));
        }

        [HttpPost]
        [Authorize]
        [Route("students/updategroup")]
        public IHttpActionResult UpdateStudentsGroup([FromBody]Groups group)
        {
            return Ok(groups.UpdateGroup(group));
        }

        [HttpPost]
        [Authorize]
        [Route("students/deletegroup")]
        public IHttpActionResult DeleteStudentsGroup([FromBody]List<DeleteGroup> groupsdata)
        {
            // The service receives only the group ids taken from the posted entries.
            List<int> groupids = groupsdata.Select(x => x.GroupId).ToList();
            return Ok(groups.DeleteGroupdByID(groupids));
        }

        public string SaveFileForResults(List<FileToUpload> files, int resultId) {
            // An empty list returns "OK" without touching the disk.
            if (files.Count > 0)
            {
                try
                {
                    foreach (var file in files)
                    {

                        // A GUID in "N" form goes before the extension so stored names do not
                        // clash. For example, "photo.jpg" becomes "photo-" plus 32 hex digits plus
                        // ".jpg".
                        var fileName = Path.GetFileNameWithoutExtension(file.FILENAME) + "-" +
                                 Guid.NewGuid().ToString("N")
                                 + Path.GetExtension(file.FILENAME);
                    
                        string path = filepath + fileName;

                        // Removes a data-URL header by cutting everything up to and including the
                        // first comma. With no comma, IndexOf returns -1, Substring(0) keeps the
                        // whole string, and plain base64 still works.
                        file.FILEASBASE64 = file.FILEASBASE64.Substring(file.FILEASBASE64.IndexOf(",") + 1);
                        file.FILEASBYTEARRAY = Convert.FromBase64String(file.FILEASBASE64);


                        // CreateNew throws if the path already exists, and the catch below turns
                        // that into the returned message.
                        using (FileStream stream = new FileStream(path, FileMode.CreateNew))
                        {
                            stream.Write(file.FILEASBYTEARRAY, 0, file.FILEASBYTEARRAY.Length);
                        }

                        var fileUpload = new km_file_upload();
                        fileUpload.FILE_TYPE = file.FILETYPE;
                        fileUpload.FILE_URL = fileName;
                        fileUpload.RESULT_ID = resultId;
                        contex.km_file_upload.Add(fileUpload);
                        // Each file's row is committed as the loop goes, so an error partway
                        // leaves earlier files both on disk and in km_file_upload.
                        contex.SaveChanges();
                    }
                } catch(Exception ex) {
                    return ex.Message;
                }
            }
            return "OK";
        }
        public string DecryptString(string encrString)
        {
            try
            {
                byte[] b;
                string decrypted;
                // The purpose string must match the one in EnryptString. A payload that was
                // altered or protected under another purpose throws CryptographicException, which
                // is caught below.
                b = System.Web.Security.MachineKey.Unprotect(Convert.FromBase64String(encrString), "ResetPassword");
                if (b == null)
                {
                    return "";
                }
                // ASCII here matches the encoding in EnryptString; any non-ASCII character in a
                // user name was already turned into '?' when the token was built.
                decrypted = System.Text.ASCIIEncoding.ASCII.GetString(b);
                // the token carries the time it was made: a reset link expires after a day
                string[] parts = decrypted.Split(new[] { '|' }, 2);
                long issued;
                // Split with a count of 2 divides at the first '|' only, so a '|' inside the user
                // name survives. A prefix that is not a number, or that is older than a day,
                // yields an empty string.
                if (parts.Length < 2 || !long.TryParse(parts[0], out issued) || new DateTime(issued, DateTimeKind.Utc) < DateTime.UtcNow.AddDays(-1))
                {
                    return "";
                }
                return parts[1];
            }
            catch (FormatException)
            {
                return "";
            }
            catch (CryptographicException)
            {
                return "";
            }
            catch (Exception e) when (e is ArgumentException || e is NullReferenceException)
            {
                return "";
            }
        }

        // a reset token: the user name between two random six-digit numbers, as the resets read it
        private string NewPasswordToken(string userName)
        {
            int random;
            using (var rng = RandomNumberGenerator.Create())
            {
                byte[] bytes = new byte[4];
                rng.GetBytes(bytes);
                // The modulo gives 0 to 888887, so the result is always a six-digit number from
                // 111111 to 999998, which the six-character cuts in the reset actions depend on.
                // For example, a raw value of 888890 gives 111111 + 2 = 111113.
                random = 111111 + (int)(BitConverter.ToUInt32(bytes, 0) % 888888);
            }
            string randomString = random.ToString();
            // The same number is placed on both sides of the user name.
            string passwordToken = randomString + userName + randomString;
            return EnryptString(passwordToken);
        }

        public string EnryptString(string strEncrypted)
        {
            // The current UTC ticks and a '|' go before the text so DecryptString can check the
            // token's age; protecting under "ResetPassword" ties the output to the matching
            // Unprotect call.
            byte[] b = System.Text.ASCIIEncoding.ASCII.GetBytes(DateTime.UtcNow.Ticks + "|" + strEncrypted);
            string encrypted = Convert.ToBase64String(System.Web.Security.MachineKey.Protect(b, "ResetPassword"));
            return encrypted;
        }

        [HttpGet]
        [Authorize]
        [Route("students/instructor")]
        public IHttpActionResult GetStudentByInstructorId()
        {
            try
            {
                ClaimsIdentity identity = (ClaimsIdentity)RequestContext.Principal.Identity;
                int userid = 0;
                int.TryParse(identity.Claims.FirstOrDefault(p => p.Type == "sub").Value, out userid);
                return Ok(students.GetStudentByInstructorId(userid));
            }
            catch (System.Exception e)
            {
                return BadRequest(e.Message);
            }
        }

        [HttpGet]
        [Authorize]
        [Route("attendance/instructor")]
        public IHttpActionResult GetAtdStudentByInstructorId()
        {
            try
            {
                ClaimsIdentity identity = (ClaimsIdentity)RequestContext.Principal.Identity;
                int userid = 0;
                int.TryParse(identity.Claims.FirstOrDefault(p => p.Type == "sub").Value, out userid);
                // Returns the same service data as students/instructor, served under the
                // attendance route.
                return Ok(students.GetStudentByInstructorId(userid));
            }
            catch (System.Exception e)
            {
                return BadRequest(e.Message);
            }
        }

        #endregion

        /// <summary>
        /// Writes one result to a MySQL results table with parameterized values: when isExist is
        /// true it updates the row with the same ID, otherwise it inserts the row with that ID. It
        /// opens and closes _connection within the call and returns true only when at least one row
        /// was affected.
        /// </summary>
        public bool SaveResultsInTELNETRO(km_test_student_results result, bool isExist)
        {
            try
            {
                _connection.Open();
                string query = string.Empty;
                if (isExist)
                {
                    query = "UPDATE results SET TEST_ID=@testId,TEST_STUDENT_ID=@testStudentId,TEST_LEVEL_ID=@testLevelId,TEST_LEVEL_FAIL_ID=@testLevelFailId,FREE_TEXT=@freeText,PASSED=@passed,LOCKED=@locked,FAIL=@fail "
                        + "WHERE ID=@id";
                }
                else
                {
                    query = "INSERT INTO results(ID,TEST_ID,TEST_STUDENT_ID,TEST_LEVEL_ID,TEST_LEVEL_FAIL_ID,FREE_TEXT,PASSED,LOCKED,FAIL) "
                    + "VALUES(@id,@testId,@testStudentId,@testLevelId,@testLevelFailId,@freeText,@passed,@locked,@fail)";
                }

                MySqlCommand myCommand = new MySqlCommand(query, _connection);
                myCommand.Parameters.AddWithValue("@id", result.ID);
                myCommand.Parameters.AddWithValue("@testId", result.TEST_ID);
                myCommand.Parameters.AddWithValue("@testStudentId", result.TEST_STUDENT_ID);
                myCommand.Parameters.AddWithValue("@testLevelId", result.TEST_LEVEL_ID);
                myCommand.Parameters.AddWithValue("@testLevelFailId", result.TEST_LEVEL_FAIL_ID);
                myCommand.Parameters.AddWithValue("@freeText", result.FREE_TEXT);
                myCommand.Parameters.AddWithValue("@passed", result.PASSED);
                myCommand.Parameters.AddWithValue("@locked", result.LOCKED);
                myCommand.Parameters.AddWithValue("@fail", result.FAIL);
                int recordsAffected = myCommand.ExecuteNonQuery();
                _connection.Close();
                return recordsAffected > 0;
            }
            catch (Exception ex)
            {
                // The connection is also closed on the failure path; closing a connection that
                // never opened does nothing, and the method reports false instead of throwing.
                _connection.Close();
                return false;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The context and the connection live as long as the controller and are released
                // only here.
                contex.Dispose();
                _connection.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Entry for the v1 student sync; TESTID with SHIRT_NUM identifies an already synced entry,
        /// and LOCALID is the device's key, sent back alongside the server id.
        /// </summary>
        public class NewStudent
        {
            public int TESTID { get; set; }
            public int COUNTRY { get; set; }
            public string EMAIL { get; set; }
            public string F_NAME { get; set; }
            public string L_NAME { get; set; }
            public int LEVEL { get; set; }
            public bool FAIL { get; set; }
            public string FREE_TEXT { get; set; }
            public bool PRESENT { get; set; }
            public string LOCALID { get; set; }
            public int? SHIRT_NUM { get; set; }
            public bool DEFAULT_EMAIL { get; set; }
        }

        /// <summary>
        /// One level result from the device. PASSED equal to 1 means passed, FAIL true on any entry
        /// marks the whole test-student failed, and FILES carries base64 attachments, optionally in
        /// data-URL form.
        /// </summary>
        public class SyncStudentResult
        {
            public int? ID { get; set; }
            public int TESTID { get; set; }
            public int TEST_STUDENT_ID { get; set; }
            public int PASSED { get; set; }
            public string FREE_TEXT { get; set; }
            public int? TEST_LEVEL_FAIL_ID { get; set; }
            public int LEVELID { get; set; }
            public bool? LOCKED { get; set; }
            public bool? FAIL { get; set; }
            public string FAIL_FREE_TEXT { get; set; }
            public bool FAIL_LEVEL { get; set; }
            public List<FileToUpload> FILES { get; set; }
        }

        /// <summary>
        /// LastRow decides whether the test status becomes 3 or 2.
        /// </summary>
        public class SyncTestStatus
        {
            public int TestId { get; set; }
            public bool LastRow { get; set; }
        }

        /// <summary>
        /// Pairs the device's local key with the test-student id the server stored for it.
        /// </summary>
        public class StudentID
        {
            public string LocalId { get; set; }
            public int ServerId { get; set; }
        }

        /// <summary>
        /// Reply body of both forgot-password actions, which always answer HTTP 200; Status carries
        /// success, and msg carries the text or error.
        /// </summary>
        public class TockenStatus
        {
            public bool Status { get; set; }
            public string msg { get; set; }
        }

        /// <summary>
        /// Body of the reset actions: the token from the e-mailed link and the password to store.
        /// </summary>
        public class ResetPassword
        {
            public string passwordToken { get; set; }
            public string newPassword { get; set; }
        }
    }
}
