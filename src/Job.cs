/*
 * Runs as a Quartz job that pushes pending notifications to users' devices. Execute reads every
 * km_notification row not yet marked IS_SENT, finds the first km_firebase_data record for that
 * row's user, and hands its device id and the message to Notify, which posts JSON to the
 * configured PushSendURL. A row is flagged sent and saved only when a device record was found and
 * Notify returned true, so the other rows are picked up again on the next run.
 */
using Quartz;
using System;
using System.Net.Http;
using KravMagaMobile.DAL;
using System.Web.Configuration;
using System.Linq;
using Newtonsoft.Json;
using System.Collections.Generic;
using KravMagaMobile.BLL.Models;

namespace KravMagaMobile
{
    public class Job : IJob
    {
        /// <summary>
        /// The context is a per-instance field that Execute disposes in its finally block, so one
        /// Job instance supports a single Execute call.
        /// </summary>
        KravMagaEntities ctx = new KravMagaEntities();
        public System.Threading.Tasks.Task Execute(IJobExecutionContext context)
        {
            try
            {
                List<NotificationData> notificationDatas = ctx.km_notification.Where(nt => !nt.IS_SENT).Select(nt => new NotificationData { Id = nt.ID, Message = nt.Message, Date = nt.PublishedOn.Value, UserId = nt.UserId.Value }).ToList();

                if (notificationDatas != null && notificationDatas.Count > 0)
                {
                    foreach (var notification in notificationDatas)
                    {
                        FireBase firebase = ctx.km_firebase_data.Where(data => data.UserId == notification.UserId)
                            .Select(data => new FireBase { DeviceId = data.DeviceId, UserId = data.UserId.Value, UserType = data.UserType })
                            .FirstOrDefault();

                        if (firebase != null && Notify(firebase.DeviceId, "Krav Maga Notification", notification.Message))
                        {
                            // Find fetches the tracked entity by key, and each successful push is
                            // saved on its own before the next row is handled.
                            ctx.km_notification.Find(notification.Id).IS_SENT = true;
                            ctx.SaveChanges();
                        }
                    }
                }
            }
            catch
            {

            }
            finally
            {
                ctx.Dispose();
            }
            return System.Threading.Tasks.Task.CompletedTask;
        }

        public bool Notify(string to, string title, string body)
        {

            try
            {
                string serverKey = $"key={WebConfigurationManager.AppSettings["ServerKey"].ToString()}";

                string senderId = $"id={WebConfigurationManager.AppSettings["SenderId"].ToString()}";

                // Serializes to {"to": device id, "notification": {"title": ..., "body": ...}}.
                var data = new
                {
                    to, // Recipient device token
                    notification = new { title, body }
                };
                string jsonData = JsonConvert.SerializeObject(data);

                using (var request = new HttpRequestMessage(HttpMethod.Post, WebConfigurationManager.AppSettings["PushSendURL"]))
                {
                    request.Headers.TryAddWithoutValidation("Authorization", serverKey);
                    request.Headers.TryAddWithoutValidation("Sender", senderId);
                    request.Content = new StringContent(jsonData, System.Text.Encoding.UTF8, "application/json");

                    using (var client = new HttpClient())
                    {
                        // Result blocks until the send completes. Only a success status returns
                        // true; any other status or any exception ends in false.
                        var result = client.SendAsync(request);

                        if (result.Result.IsSuccessStatusCode)
                        {
                            return true;
                        }
                    }
                }

            }
            catch (Exception) { }

            return false;
        }
    }
}
