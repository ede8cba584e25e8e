/*
 * Exposes per-user endpoints that require an authorized caller: registering the current device,
 * uploading a profile picture, saving a default email, and storing notifications and Firebase ids.
 * Each action hands storage to IUsers and turns its boolean or null result into a 200 or 400
 * response. Most actions wrap the call in try/catch, so any exception becomes a 400 carrying the
 * exception message. A simple userId parameter next to a body model is bound from the query
 * string. Only the upload touches the file system: it writes under /Images/Profiles/ and then
 * records the file name through IUsers.
 */
using KravMagaMobile.BLL.Models;
using KravMagaMobile.BLL.Services.interfaces;
using KravMagaMobile.Models;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Http;

namespace KravMagaMobile.Controllers
{
    [Authorize]
    [RoutePrefix("api/users")]
    public class UsersController : ApiController
    {
        public IUsers users;
        /// <summary>
        /// Allowed profile picture extensions, compared against the lower-cased extension of the
        /// submitted file name.
        /// </summary>
        private static readonly string[] ImageExtensions = { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp" };
        public UsersController(IUsers users)
        {
            this.users = users;
        }

        [HttpPost]
        [Route("onedevicelogin")]
        public HttpResponseMessage OneDeviceLogin([FromBody] OneDeviceLogin deviceLogin, int userId)
        {
            // An unknown user gets HTTP 404; both other branches answer HTTP 200 and report the
            // outcome in ResponseMessage.StatusCode instead.
            var userCheck = users.GetUserById(userId);
            if (userCheck != null)
            {
                // A different device id replaces the stored one, passing the old id and user type
                // along, and reports inner code 301; a matching id changes nothing and reports
                // 200.
                if (userCheck.DeviceId != deviceLogin.DeviceId)
                {
                    users.UpdateDeviceId(userId, userCheck.DeviceId, deviceLogin.DeviceId, userCheck.UserType);

                    return Request.CreateResponse(HttpStatusCode.OK, new ResponseMessage
                    { StatusCode = 301, Message = "New Device Login Successfully" });
                }
                else
                {
                    return Request.CreateResponse(HttpStatusCode.OK, new ResponseMessage
                    { StatusCode = 200, Message = "Same Device Login" });
                }
            }
            else
            {
                return Request.CreateResponse(HttpStatusCode.NotFound, new ResponseMessage
                { StatusCode = 404, Message = "User not found" });
            }

        }


        [HttpPost]
        [Route("uploadprofilepic")]
        public IHttpActionResult UploadProfilePic([FromBody] FileToUpload file, int userId)
        {

            String fileName = string.Empty;
            ProfilePicResponse response = new ProfilePicResponse();
            try
            {

                // Only the name is checked, not the bytes: "me.PNG" yields ".png" and passes,
                // while a name without an extension yields an empty string and is rejected.
                if (!ImageExtensions.Contains(Path.GetExtension(file.FILENAME).ToLowerInvariant()))
                {
                    return BadRequest("Only image files can be uploaded.");
                }
                string path = System.Web.Hosting.HostingEnvironment.MapPath("/Images/Profiles/");
                // A 32-digit hex GUID (format "N") gives uploads with the same name distinct
                // files; "me.PNG" is stored as "me-<guid>.PNG", keeping the extension's original
                // case.
                fileName = Path.GetFileNameWithoutExtension(file.FILENAME) + "-"
                    + Guid.NewGuid().ToString("N")
                    + Path.GetExtension(file.FILENAME);
                string filePath = path + fileName;

                // Drops a data-URL prefix such as "data:image/png;base64,"; with no comma, IndexOf
                // returns -1, the start becomes 0 and the whole string is kept.
                file.FILEASBASE64 = file.FILEASBASE64.Substring(file.FILEASBASE64.IndexOf(",") + 1);
                file.FILEASBYTEARRAY = Convert.FromBase64String(file.FILEASBASE64);

                // CreateNew throws if the file already exists. Like malformed base64 or a null
                // file, that ends in the catch as a 400 with the exception message.
                using (FileStream fileStream = new
                FileStream(filePath, FileMode.CreateNew))
                {
                    fileStream.Write(file.FILEASBYTEARRAY, 0, file.FILEASBYTEARRAY.Length);
                }

                // The file is already on disk at this point, so a false result returns 400 while
                // the written file stays in place.
                var result = users.UpdateProfilePic(userId, file.USERTYPE, fileName);
                if (result)
                {
                    // Only the generated file name is returned, not the server path it was written
                    // to.
                    response.FilePath = fileName;
                    return Ok(response);

                }
                else
                {
                    return BadRequest("Something goes wrong.");
                }

            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message.ToString());
            }



        }


        [HttpPost]
        [Route("enabledefaultemail")]
        public IHttpActionResult EnableDefaultEmail([FromBody] DefaultEmail defaultEmail, int userId)
        {
            try
            {
                // IsEnable is passed through unchanged, and a false result from the service
                // becomes 400.
                bool checkResult = users.SaveDefaultEmail(userId, defaultEmail.Email, defaultEmail.IsEnable);

                if (checkResult)
                {
                    return Ok("Email Saved Successfully");
                }
                else
                {
                    return BadRequest("Something goes wrong.");
                }
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message.ToString());
            }

        }


        [HttpPost]
        [Route("savenotification")]
        public IHttpActionResult SaveNotification([FromBody] Notification notification)
        {
            try
            {
                // The notification model goes to the service as received; no user id from the
                // query is involved here.
                bool checkResult = users.SaveNotification(notification);

                if (checkResult)
                {
                    return Ok("Notification Saved Successfully");
                }
                else
                {
                    return BadRequest("Something goes wrong.");
                }
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message.ToString());
            }

        }


        [HttpPost]
        [Route("savefirebaseid")]
        public IHttpActionResult SaveFirebaseId([FromBody] FireBase Firbase)
        {
            try
            {
                // The Firebase model goes to the service as received; false becomes 400 and
                // exceptions become 400 with their message.
                bool checkResult = users.SaveFirebaseId(Firbase);

                if (checkResult)
                {
                    return Ok("Device Id Saved Successfully");
                }
                else
                {
                    return BadRequest("Something goes wrong.");
                }
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message.ToString());
            }

        }


        /// <summary>
        /// Reads by userId from the query although the verb is POST; a null result from the service
        /// is reported as 400.
        /// </summary>
        [HttpPost]
        [Route("getfirebasedata")]
        public IHttpActionResult GetFirebaseData([FromUri] int userId)
        {
            try
            {
                var result = users.GetFireBaseData(userId);

                if (result != null)
                {
                    return Ok(result);
                }
                else
                {
                    return BadRequest("Something goes wrong.");
                }

            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message.ToString());
            }
        }






    }

}
