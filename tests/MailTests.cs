/*
 * Checks the mail the server sends by triggering it over HTTP and then waiting for a captured
 * message that matches a predicate. The start time is noted before each trigger and passed to
 * WaitForMail. The reset tests pull the token out of the mailed link with a regular expression,
 * post it back with a new password, and prove the change by signing in. The v2 reset must refuse a
 * token whose user has been renamed and tokens that no mail produced. The other tests read the
 * exam results mail and the attendance report, including copied recipients and the layout of the
 * body.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;
using Xunit;
using static KravMagaMobile.Tests.Api;

namespace KravMagaMobile.Tests
{
    public class MailTests
    {
        [Fact]
        public void ResetLinkTokenSetsTheNewPassword()
        {
            // Noted before the request and passed to WaitForMail together with the predicate.
            var since = DateTime.UtcNow;
            Assert.True(Get("api/master/forgetPassword?userName=inst3").Ok().GetProperty("status").GetBoolean());
            var mail = WaitForMail(since, m => m.Contains("To: chen@example.test") && m.Contains("Subject: Reset Password"));
            // The link in the mail is closed by a single quote, so the token is everything after
            // token= up to the next single quote.
            var token = Regex.Match(mail, "token=([^']+)'").Groups[1].Value;
            // A fresh random password each run, so the sign-in below can only succeed if this
            // reset stored it.
            var password = "new-" + Guid.NewGuid().ToString("N");
            Post("api/master/ResetPassword", new { passwordToken = token, newPassword = password }).Ok();
            Assert.Equal(HttpStatusCode.OK, TokenResponse("Token", "inst3", password).StatusCode);
        }

        [Fact]
        public void ForgetPasswordForAnUnknownUserSendsNothing()
        {
            var answer = Get("api/master/forgetPassword?userName=nobody").Ok();
            Assert.False(answer.GetProperty("status").GetBoolean());
            Assert.Equal("User not available, We Could not send mail to user", answer.GetProperty("msg").GetString());
        }

        [Fact]
        public void V2ResetForAUserThatIsGoneOrAForgedTokenIsRefused()
        {
            var since = DateTime.UtcNow;
            var name = "gone" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // A new instructor with a unique name, so the rename below touches only this row.
            Sql($"INSERT INTO km_instructors (F_NAME, EMAIL, USERNAME, PASSWORD) VALUES ('Gone', '{name}@example.test', '{name}', 'p')");
            Get("api/master/forgetPassword?userName=" + name).Ok();
            var token = Regex.Match(WaitForMail(since, m => m.Contains($"To: {name}@example.test")), "token=([^']+)'").Groups[1].Value;
            // Renaming after the mail is sent leaves the token naming a user that no longer
            // exists, which the v2 reset must answer as not available.
            Sql($"UPDATE km_instructors SET USERNAME = 'renamed' WHERE USERNAME = '{name}'");
            var response = Post("api/master/v2/ResetPassword", new { passwordToken = token, newPassword = "x" });
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Equal("User not available", response.Json().GetProperty("message").GetString());

            // tokens that no reset mail made: too short for MachineKey, and 48 bytes of noise
            var noise = new byte[48];
            new Random().NextBytes(noise);
            // Each forged token goes to both reset routes: v2 answers BadRequest while the first
            // route still answers success, so only the final count shows that neither route stored
            // the password.
            foreach (var forged in new[] { "bm90LWEtdG9rZW4=", Convert.ToBase64String(noise) })
            {
                var bad = new { passwordToken = forged, newPassword = "forged-" + name };
                response = Post("api/master/v2/ResetPassword", bad);
                Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
                Assert.Equal("User not available", response.Json().GetProperty("message").GetString());
                Post("api/master/ResetPassword", bad).Ok();
            }
            // Both tables are summed, so a forged password written to either an instructor or a
            // manager would make the total nonzero.
            Assert.Equal("0", Sql($"SELECT (SELECT COUNT(*) FROM km_instructors WHERE PASSWORD = 'forged-{name}') + (SELECT COUNT(*) FROM km_managers WHERE PASSWORD = 'forged-{name}')"));
        }

        [Fact]
        public void V2ForgetPasswordMailsAResetLinkAndV2ResetChangesAManagers()
        {
            var since = DateTime.UtcNow;
            Assert.True(Get("api/master/v2/forgetPassword?userName=mgr2").Ok().GetProperty("status").GetBoolean());
            var link = WaitForMail(since, m => m.Contains("To: ido@example.test") && m.Contains("Subject: KravMaga - Forgot Password"));
            // The mail must not contain the manager's current password, only a reset link.
            Assert.DoesNotContain("mpass2", link);
            var password = "new-" + Guid.NewGuid().ToString("N");
            var reset = new { passwordToken = Regex.Match(link, "token=([^']+)'").Groups[1].Value, newPassword = password };
            // On success the v2 reset answers a bare JSON string rather than an object.
            Assert.Equal("Password reset successfully", Post("api/master/v2/ResetPassword", reset).Ok().GetString());
            Assert.Equal(HttpStatusCode.OK, TokenResponse("Token", "mgr2", password).StatusCode);
            // An unknown user name answers a false status on the v2 route too.
            Assert.False(Get("api/master/v2/forgetPassword?userName=nobody").Ok().GetProperty("status").GetBoolean());
        }

        [Fact]
        public void ResultsMailListsFailedTechniquesAndTheVerdict()
        {
            var since = DateTime.UtcNow;
            // Test 2's results are mailed per student, and each student's mail is picked out by
            // its X-RcptTo header.
            Get("api/sync/SendStudentsEmail/2", Token()).Ok();
            var eli = WaitForMail(since, m => m.Contains("X-RcptTo: eli@example.test"));
            Assert.Contains("avi@example.test", eli);
            Assert.Contains("avi.default@example.test", eli);
            Assert.Contains("Cc: admin@kravmaga.local", eli);
            Assert.Contains("Guard too low", eli);
            // The two techniques are separated by an empty div, so the exact markup is part of
            // what is checked.
            Assert.Contains("A2<div></div>Punch", eli);
            Assert.Contains("Elbow out", eli);
            // The summary line shows the total points with two decimals and then a verdict; the
            // verdict does not follow from the points alone, since the next mail shows a full
            // 100.00 ending in fail.
            Assert.Contains("Eli Katz / Total Points: 83.00 - pass conditionally", eli);
            var gal = WaitForMail(since, m => m.Contains("X-RcptTo: gal@example.test"));
            Assert.Contains("Gal Ron / Total Points: 100.00 - fail", gal);

            // a test with no instructor still mails its students
            Sql("INSERT INTO km_test_student (TEST_ID, STUDENT_ID, PRESENT, SHIRT_NUM, FAIL) VALUES (5, 1, 1, 4, 0)");
            Get("api/sync/SendStudentsEmail/5", Token()).Ok();
            // Both the recipient and the summary line are matched, because mail from the earlier
            // send to the same student also arrived after the noted time.
            WaitForMail(since, m => m.Contains("X-RcptTo: eli@example.test") && m.Contains("Eli Katz / Total Points: 100.00 - pass"));
        }

        [Fact]
        public void SaveAttendanceRecordsAndMailsTheReport()
        {
            var since = DateTime.UtcNow;
            var attendance = new
            {
                GroupId = 0, InstructorId = 1,
                Students = new[] { new { StudentId = 1, FirstName = "Eli", LastName = "Katz", present = true }, new { StudentId = 2, FirstName = "Gal", LastName = "Ron", present = false } }
            };
            // Present true must be stored as 1 and false as 0, checked on the newest attendance
            // row for each student.
            Post("api/attendance/saveattendance", attendance, Token()).Ok();
            Assert.Equal("1", Sql("SELECT IS_PRESENT FROM km_attendance WHERE STUDENT_ID = 1 ORDER BY ID DESC LIMIT 1"));
            Assert.Equal("0", Sql("SELECT IS_PRESENT FROM km_attendance WHERE STUDENT_ID = 2 ORDER BY ID DESC LIMIT 1"));
            var mail = WaitForMail(since, m => m.Contains("Subject: KravMaga - Attendance Report"));
            Assert.Contains("avi@example.test", mail);
            Assert.Contains("avi.default@example.test", mail);
            Assert.Contains("Cc: admin@kravmaga.local", mail);
            // An absent student appears as a table row with first name, last name and the word
            // Absent.
            Assert.Contains("<td>Gal</td><td>Ron</td><td>Absent</td>", mail);

            // the instructor is the one who signed in, whatever the body names
            since = DateTime.UtcNow;
            Post("api/attendance/saveattendance", attendance, Token("inst2", "pass2")).Ok();
            Assert.Equal("2", Sql("SELECT INSTRUCTOR_ID FROM km_attendance ORDER BY ID DESC LIMIT 1"));
            // The mail for the second sign-in goes to the second instructor and leaves out the
            // first instructor's address.
            Assert.DoesNotContain("avi@example.test", WaitForMail(since, m => m.Contains("X-RcptTo: bea@example.test")));
        }
    }
}
