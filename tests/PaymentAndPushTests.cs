/*
 * Drives payments and push notifications end to end against local services. The payment routes
 * answer an order taken from a local gateway. The gateway's notify call is replayed before and
 * after the order is marked paid there, and the database flag must change only after payment.
 * Results of notify calls are polled with WaitFor rather than read once. The push test saves a
 * device id and a message, then polls the local push service's message log for the exact body and
 * checks that it was sent only once.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;
using static KravMagaMobile.Tests.Api;

namespace KravMagaMobile.Tests
{
    public class PaymentAndPushTests
    {
        /// <summary>
        /// Reads every 200 ms for up to 150 tries (about 30 seconds) and returns one final read
        /// whether or not it matched, so the caller's Assert reports the value actually seen when
        /// time runs out.
        /// </summary>
        private static string WaitFor(Func<string> read, string expected)
        {
            for (var i = 0; i < 150 && read() != expected; i++)
                Thread.Sleep(200);
            return read();
        }

        [Fact]
        public void InstructorPaymentAnswersTheGatewaysOrderUnlessAlreadyBought()
        {
            var name = "buyer" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // A new instructor each run, so the purchase flag starts at 0 and the first payment is
            // not refused.
            Sql($"INSERT INTO km_instructors (F_NAME, EMAIL, USERNAME, PASSWORD) VALUES ('Noa', '{name}@example.test', '{name}', 'p')");
            var id = Sql($"SELECT ID FROM km_instructors WHERE USERNAME = '{name}'");
            var payment = new { Amount = "25", ProductName = "Videos", Language = "en" };
            var order = Post("api/v2/payment", payment, Token(name, "p")).Ok();
            var orderId = order.GetProperty("orderId").GetString();
            Assert.False(string.IsNullOrEmpty(orderId));
            Assert.StartsWith("http://127.0.0.1:8091/", order.GetProperty("url").GetString());
            // The second instructor already counts as having bought, so the answer is the string
            // ALREDYPURCHES instead of an order.
            Assert.Equal("ALREDYPURCHES", Post("api/v2/payment", payment, Token("inst2", "pass2")).Ok().GetString());

            // the gateway's indicator call names the instructor by userId; only a paid order marks the purchase
            var notify = $"api/NotifyURL?userId={id}&terminalnumber=1000&lowprofilecode={orderId}&Operation=1";
            // Notify is sent while the order is still unpaid; two seconds later the flag must
            // still be 0.
            Get(notify).Ok();
            Thread.Sleep(2000);
            Assert.Equal("0", Sql($"SELECT OK_DOWNLOAD FROM km_instructors WHERE ID = {id}"));
            var since = DateTime.UtcNow;
            // Marks the order paid at the local gateway, so the same notify call sent next finds a
            // paid order.
            new HttpClient().PostAsync("http://127.0.0.1:8091/test/pay?lowprofilecode=" + orderId, null).Result.EnsureSuccessStatusCode();
            Get(notify).Ok();
            Assert.Equal("1", WaitFor(() => Sql($"SELECT OK_DOWNLOAD FROM km_instructors WHERE ID = {id}"), "1"));
            Assert.Contains("Subject: Payment Success", WaitForMail(since, m => m.Contains($"X-RcptTo: {name}@example.test")));
            // Once the flag is set, the same instructor is refused a second purchase.
            Assert.Equal("ALREDYPURCHES", Post("api/v2/payment", payment, Token(name, "p")).Ok().GetString());
        }

        [Fact]
        public void PaymentByEmailIsSavedAndMarkedPaidOnlyWhenTheGatewaySaysSo()
        {
            var email = "buyer" + Guid.NewGuid().ToString("N") + "@example.test";
            var orderId = Post("api/v3/payment", new { Email = email, FirstName = "Ran", LastName = "Paz", Amount = "19" }).Ok().GetProperty("orderId").GetString();
            // The order is stored with payment status 0 as soon as it is created; the tab
            // separates the two columns read back.
            Assert.Equal(orderId + "\t0", Sql($"SELECT orderid, paymentstatus FROM km_payment WHERE email = '{email}'"));

            var notify = $"api/NotifyURL?terminalnumber=1000&lowprofilecode={orderId}&Operation=1&email={Uri.EscapeDataString(email)}";
            Get(notify).Ok();
            Thread.Sleep(2000);
            // An unpaid order leaves the status at 0 even after notify.
            Assert.Equal("0", Sql($"SELECT paymentstatus FROM km_payment WHERE email = '{email}'"));

            var since = DateTime.UtcNow;
            new HttpClient().PostAsync("http://127.0.0.1:8091/test/pay?lowprofilecode=" + orderId, null).Result.EnsureSuccessStatusCode();
            Get(notify).Ok();
            Assert.Equal("1", WaitFor(() => Sql($"SELECT paymentstatus FROM km_payment WHERE email = '{email}'"), "1"));
            Assert.Contains("Hello Ran", WaitForMail(since, m => m.Contains("X-RcptTo: " + email)));
            // A second mail, with the subject New User Reuest, names the new buyer's email.
            Assert.Contains("Email: " + email, WaitForMail(since, m => m.Contains("Subject: New User Reuest")));
        }

        [Fact]
        public void SavedNotificationIsPushedToTheUsersDevice()
        {
            var token = Token();
            var device = "device-" + Guid.NewGuid().ToString("N");
            var message = "Class moved " + Guid.NewGuid().ToString("N");
            Post("api/users/savefirebaseid", new { UserId = 3, UserType = "Instructor", DeviceId = device }, token).Ok();
            Post("api/users/savenotification", new { UserId = 3, UserType = "Instructor", Message = message, PublishedOn = DateTime.Now }, token).Ok();
            var pushes = new HttpClient();
            var found = "";
            // Polls the same way as WaitFor: found stays empty until a read contains the message.
            for (var i = 0; i < 150 && found == ""; i++, Thread.Sleep(200))
            {
                var sent = pushes.GetStringAsync("http://127.0.0.1:8092/messages").Result;
                if (sent.Contains(message))
                    found = sent;
            }
            // The exact push body is checked: the device id as the target and a fixed title with
            // the saved message as the body.
            Assert.Contains("{\"to\": \"" + device + "\", \"notification\": {\"title\": \"Krav Maga Notification\", \"body\": \"" + message + "\"}", found);
            Thread.Sleep(11000); // the job runs every ten seconds: a sent notification is not pushed again
            // Exactly one match after waiting past another run of the job.
            Assert.Single(Regex.Matches(pushes.GetStringAsync("http://127.0.0.1:8092/messages").Result, message));
        }
    }
}
