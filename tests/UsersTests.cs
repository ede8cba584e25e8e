/*
 * Integration tests call the users endpoints over HTTP through the Api helpers, then check the
 * results directly in km_instructors or under src/Images/Profiles. Each test gets a bearer token
 * for a seeded account, so the tests depend on that seed data, such as inst2/pass2 being
 * instructor row 2.
 */
using System;
using System.IO;
using System.Net;
using Xunit;
using static KravMagaMobile.Tests.Api;

namespace KravMagaMobile.Tests
{
    public class UsersTests
    {
        [Fact]
        public void OneDeviceLoginTellsNewDeviceSameDeviceAndUnknownUser()
        {
            var device = Guid.NewGuid().ToString();
            var login = new { UserId = 3, UserType = "Instructor", DeviceId = device };
            // With no token the request is refused before the body is looked at.
            Assert.Equal(HttpStatusCode.Unauthorized, Post("api/users/onedevicelogin", login).StatusCode);
            var token = Token("inst2", "pass2");
            var first = Post("api/users/onedevicelogin", login, token).Ok();
            Assert.Equal(301, first.GetProperty("statusCode").GetInt32());
            // The body names UserId 3, but the device lands on row 2, so the user comes from the
            // token, not the body.
            Assert.Equal(device, Sql("SELECT DEV_ID FROM km_instructors WHERE ID = 2"));
            Assert.NotEqual(device, Sql("SELECT DEV_ID FROM km_instructors WHERE ID = 3"));
            var again = Post("api/users/onedevicelogin", login, token).Ok();
            // Repeating the same device answers 200 where the first call answered 301.
            Assert.Equal(200, again.GetProperty("statusCode").GetInt32());

            // Creating the user, taking a token and then deleting the row leaves a valid token for
            // a missing user, which must yield 404.
            var name = "gone" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Sql($"INSERT INTO km_instructors (F_NAME, USERNAME, PASSWORD) VALUES ('Gone', '{name}', 'p')");
            var gone = Token(name, "p");
            Sql($"DELETE FROM km_instructors WHERE USERNAME = '{name}'");
            Assert.Equal(HttpStatusCode.NotFound, Post("api/users/onedevicelogin", login, gone).StatusCode);
        }

        [Fact]
        public void UploadProfilePicStoresTheFileAndTheName()
        {
            // The base64 carries a data-URL prefix that the server has to strip to recover the
            // three bytes checked below.
            var body = new { FILENAME = "me.png", FILETYPE = "image/png", FILEASBASE64 = "data:image/png;base64," + Convert.ToBase64String(new byte[] { 1, 2, 3 }), USERTYPE = "Instructor" };
            var name = Post("api/users/uploadprofilepic", body, Token("inst2", "pass2")).Ok().GetProperty("filePath").GetString();
            // The stored name keeps the base name but gains a suffix after "me-".
            Assert.StartsWith("me-", name);
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(Root, "src", "Images", "Profiles", name)));
            Assert.Equal(name, Sql("SELECT PROFILE_PIC FROM km_instructors WHERE ID = 2"));

            var script = new { FILENAME = "me.aspx", FILETYPE = "text/plain", FILEASBASE64 = Convert.ToBase64String(new byte[] { 1 }), USERTYPE = "Instructor" };
            Assert.Equal(HttpStatusCode.BadRequest, Post("api/users/uploadprofilepic", script, Token("inst2", "pass2")).StatusCode);
            // Rejection must also leave no .aspx file behind.
            Assert.Empty(Directory.GetFiles(Path.Combine(Root, "src", "Images", "Profiles"), "*.aspx"));
        }

        [Fact]
        public void EnableDefaultEmailIsSavedAndAnsweredWithTheToken()
        {
            var token = Token("inst2", "pass2");
            Post("api/users/enabledefaultemail", new { Email = "bea.default@example.test", IsEnable = true }, token).Ok();
            // Sql returns columns joined by a tab, and the enable flag reads back as 1.
            Assert.Equal("bea.default@example.test\t1", Sql("SELECT DEFAULT_EMAIL, IS_DEFAULT_EMAIL_ENABLE FROM km_instructors WHERE ID = 2"));
            // A freshly issued token response carries the saved address.
            Assert.Equal("bea.default@example.test", TokenResponse("Token", "inst2", "pass2").Ok().GetProperty("defaultemail").GetString());
        }

        [Fact]
        public void SavedFirebaseIdIsReadBack()
        {
            var token = Token();
            var device = Guid.NewGuid().ToString();
            Post("api/users/savefirebaseid", new { UserId = 1, UserType = "Instructor", DeviceId = device }, token).Ok();
            Assert.Equal(device, Post("api/users/getfirebasedata?userId=1", null, token).Ok().GetProperty("deviceId").GetString());
        }
    }
}
