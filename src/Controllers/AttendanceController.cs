/*
 * Exposes authorized HTTP endpoints for attendance groups and for recording attendance. Each
 * endpoint hands the request to an injected service and wraps the service result in a 200
 * response. The group endpoints pass ids or bodies straight to IGroups, and the student-group
 * lookup also takes the caller's id from the token's "sub" claim. SaveAttendance first stores the
 * attendance through IAttendance. It then builds an HTML table of the students and mails it over
 * SMTP using web configuration settings, so a mail failure yields a 400 even though the record is
 * already stored.
 */
using KravMagaMobile.BLL.Models;
using KravMagaMobile.BLL.Services.interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Web;
using System.Web.Http;
using KravMagaMobile.Models;
using System.Net.Mail;
using System.Configuration;
using System.Text;

namespace KravMagaMobile.Controllers
{
    /// <summary>
    /// With the "api" prefix every route below resolves under /api, for example GET
    /// api/attendance/groups.
    /// </summary>
    [RoutePrefix("api")]
    public class AttendanceController : ApiController
    {
        private readonly IAttendance _attendance;
        private readonly IStudents _students;
        private readonly IUsers _users;
        private readonly IGroups _groups;
        /// <summary>
        /// Read from the FilePath app setting each time a controller instance is constructed.
        /// </summary>
        public string filepath = System.Web.Configuration.WebConfigurationManager.AppSettings["FilePath"].ToString();
        /// <summary>
        /// The four services arrive through the constructor and are held read-only for the
        /// controller's lifetime.
        /// </summary>
        public AttendanceController(IGroups groups, IUsers users, IStudents students, IAttendance attendances)
        {
            this._groups = groups;
            this._users = users;
            this._students = students;
            this._attendance = attendances;
        }

        [HttpGet]
        [Authorize]
        [Route("attendance/groups")]
        public IHttpActionResult GetGroups()
        {
            return Ok(_groups.GetGroups());
        }

        [HttpGet]
        [Authorize]
        [Route("attendance/getgroupbyid/{groupId}")]
        public IHttpActionResult GetGroupdByID([FromUri] int groupId)
        {
            return Ok(_groups.GetGroupdByID(groupId));
        }


        [HttpGet]
        [Authorize]
        [Route("attendance/getstudentgroups/{groupId}")]
        public IHttpActionResult GetStudentsGroups([FromUri] int groupId)
        {
            // Stays 0 if the "sub" claim value is not an integer, and 0 is then passed to the
            // service as the user id.
            int UserId = 0;
            var identity = (ClaimsIdentity)base.RequestContext.Principal.Identity;       
            int.TryParse(
                    identity.Claims.FirstOrDefault(p => p.Type == "sub").Value,
                    out UserId);
            return Ok(_groups.GetStudentsByGroupId(groupId, UserId));
        }

        [HttpPost]
        [Authorize]        
        [Route("attendance/creategroup")]
        public IHttpActionResult CreateStudentsGroup([FromBody] Groups group)
        {
            return Ok(_groups.CreateGroup(group));
        }

        [HttpPost]
        [Authorize]
        [Route("attendance/deletegroup")]
        public IHttpActionResult DeleteStudentsGroup([FromBody] List<DeleteGroup> groups)
        {
            // Only the GroupId of each posted item is kept, and all ids are deleted in one service
            // call; an empty array passes an empty list.
            List<int> groupIds = groups.Select(x => x.GroupId).ToList();
            return Ok(_groups.DeleteGroupdByID(groupIds));
        }

        [HttpPost]
        [Authorize]
        [Route("attendance/saveattendance")]
        public IHttpActionResult SaveAttendance([FromBody] Attendance attendance, int userId)
        {
            if (attendance == null)
            {
                return BadRequest("No attendance was sent.");
            }
            // The instructor comes from the userId parameter and overrides any InstructorId in the
            // posted body; the lookups and the mail below all use it.
            attendance.InstructorId = userId;

            // These settings are read before the try block, so an exception while reading them is
            // not turned into the mail-failure response, and nothing has been saved yet.
            string SMTP_UserName = System.Web.Configuration.WebConfigurationManager.AppSettings["SMTP_UserName"].ToString();
            string SMTP_Password = System.Web.Configuration.WebConfigurationManager.AppSettings["SMTP_Password"].ToString();
            string FromEmail = System.Web.Configuration.WebConfigurationManager.AppSettings["FromEmail"].ToString();
            string EmailHost = System.Web.Configuration.WebConfigurationManager.AppSettings["EmailHost"].ToString();
            // Convert yields 0 for a missing Port setting and false for a missing EnableSSL
            // setting instead of throwing.
            int Port = Convert.ToInt32(System.Web.Configuration.WebConfigurationManager.AppSettings["Port"]);
            bool EnableSSL = Convert.ToBoolean(System.Web.Configuration.WebConfigurationManager.AppSettings["EnableSSL"]);
            string To2 = System.Web.Configuration.WebConfigurationManager.AppSettings["To2"].ToString();
            string defaultEmail = string.Empty;
            // defaultEmail is filled through the out parameter and is used only when the returned
            // flag is true.
            Boolean isDefaultEmailenabled = _users.IsDefaultEmailEnabled(attendance.InstructorId, out defaultEmail);
            // Saved before the try block, so a later mail error cannot undo it; in that case the
            // response carries only the error text instead of this result.
            var result = this._attendance.CreateAttendance(attendance);

            try
            {
                User user = _users.GetUserById(attendance.InstructorId);
                // With a null or empty student list no mail is built and the saved result is
                // returned directly.
                if (attendance != null && attendance.Students!= null && attendance.Students.Count > 0)
                {


                    // HTML template with two placeholders, [Date] and [Data], which are replaced
                    // below.
                    string emailbody = "<!DOCTYPE html>" +
                     "<html xmlns = 'http://www.w3.org/1999/xhtml'>" +
                     "<head>" +
                         "<title></title>" +
                     "</head>" +
                     "<body>" +
                        "<div>" +
                            " <h4> Date:[Date]</h4>" +
                        "</div>" +

                        "<table style = 'width:100%'>" +
            "<tr>" +
             " <th> Firstname </th>" +
              "<th> Lastname </th>" +
              "<th> Absent / Present </th>" +
            "</tr>" +
            "[Data]" +
        "</table>" +
                    "</body>" +
                     "</html>";
                    StringBuilder studentTable = new StringBuilder();

                    // "g" gives the server's local short date and time in the current culture.
                    emailbody = emailbody.Replace("[Date]", DateTime.Now.ToString("g"));
                    foreach (var student in attendance.Students)
                    {
                        // One centered row per student: present true prints Present, anything else
                        // prints Absent.
                        studentTable.Append("<tr style='text-align:center'>"
                          + "<td>" + student.FirstName + "</td>"
                          + "<td>" + student.LastName + "</td>"
                           + "<td>" + ((student.present) ? "Present" : "Absent") + "</td>" +
                          "</tr>");
                    }
                    // Add student list

                    emailbody = emailbody.Replace("[Data]", studentTable.ToString());

                    SmtpClient client = new SmtpClient();
                    client.Host = EmailHost;
                    client.Port = Port;
                    client.EnableSsl = EnableSSL;
                    client.Credentials = new System.Net.NetworkCredential(SMTP_UserName, SMTP_Password);

                    MailAddress from = new MailAddress(FromEmail);
                    // The instructor's own address is the first To recipient; an empty or
                    // malformed address makes MailAddress throw, which lands in the catch.
                    MailAddress to = new MailAddress(user.Email);
                    MailMessage email = new MailMessage(from, to);
                    // The default address is added as a second To recipient only when the user has
                    // it enabled.
                    if (isDefaultEmailenabled)
                    {
                        MailAddress to1 = new MailAddress(defaultEmail);
                        email.To.Add(to1);
                    }
                    // The To2 setting is copied on every report.
                    MailAddress to2 = new MailAddress(To2);
                    email.CC.Add(to2);

                    email.Subject = "KravMaga - Attendance Report";
                    email.IsBodyHtml = true;
                    email.Body = emailbody;
                    // Both the client and the message are disposed after Send, whether or not it
                    // throws.
                    using (client)
                    using (email)
                    {
                        client.Send(email);
                    }

                }

                return Ok(result);

            }

            catch (Exception ex)
            {
                // Any failure from the user lookup through Send ends here, and the attendance
                // saved above stays stored.
                return BadRequest("Attendance Recorded but mail sent failed. Reason: " + ex.Message);
            }


        }


    }
}
