/*
 * Test helpers that drive the running HTTP service on port 8080 and check its side effects. Every
 * request goes through one shared HttpClient. Send adds an optional bearer token, an accesskey
 * header and a JSON body, and Ok asserts success before parsing the reply. Token gets an access
 * token by posting the password-grant form. Sql runs the mysql client, and WaitForMail polls the
 * maildir under the root that FindRoot locates. The assembly attribute makes tests run one at a
 * time against the shared service, database and maildir.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KravMagaMobile.Tests
{
    // Calls the service that start.sh started, and reads what it left in MariaDB and in the SMTP sink's maildir.
    public static class Api
    {
        public static readonly HttpClient Http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:8080/") };
        public static readonly string Root = FindRoot();

        private static string FindRoot()
        {
            var dir = AppContext.BaseDirectory;
            // Walks up from the test binaries' folder until a folder holds start.sh; if none does,
            // GetDirectoryName eventually returns null and Path.Combine throws.
            while (!File.Exists(Path.Combine(dir, "start.sh")))
                dir = Path.GetDirectoryName(dir);
            return dir;
        }

        public static HttpResponseMessage Send(HttpMethod method, string url, string token = null, object body = null, string accessKey = null)
        {
            var request = new HttpRequestMessage(method, url);
            if (token != null)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (accessKey != null)
                request.Headers.Add("accesskey", accessKey);
            if (body != null)
                request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            return Http.Send(request);
        }

        public static HttpResponseMessage Get(string url, string token = null) => Send(HttpMethod.Get, url, token);

        public static HttpResponseMessage Post(string url, object body, string token = null) => Send(HttpMethod.Post, url, token, body);

        public static JsonElement Json(this HttpResponseMessage response)
        {
            return JsonDocument.Parse(response.Content.ReadAsStringAsync().Result).RootElement;
        }

        public static JsonElement Ok(this HttpResponseMessage response)
        {
            var text = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.IsSuccessStatusCode, (int)response.StatusCode + " " + text);
            // An empty success body gives default(JsonElement), whose ValueKind is Undefined, so
            // callers must not read properties from it.
            return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement;
        }

        public static HttpResponseMessage TokenResponse(string path, string userName, string password)
        {
            var form = new Dictionary<string, string> { ["grant_type"] = "password", ["username"] = userName, ["password"] = password };
            return Http.PostAsync(path, new FormUrlEncodedContent(form)).Result;
        }

        public static string Token(string userName = "inst1", string password = "pass1")
        {
            // Posts to the relative Token path; a failed login fails the test inside Ok instead of
            // returning null.
            return TokenResponse("Token", userName, password).Ok().GetProperty("access_token").GetString();
        }

        public static string Sql(string sql)
        {
            // -N drops column names and -B gives tab-separated batch output, so a single-value
            // query returns just that value, and several rows come back joined by newlines.
            var start = new ProcessStartInfo("mysql", new[] { "-N", "-B", "kravmaga", "-e", sql }) { RedirectStandardOutput = true };
            using (var process = Process.Start(start))
            {
                var output = process.StandardOutput.ReadToEnd().Trim();
                process.WaitForExit();
                return output;
            }
        }

        public static string[] MailsSince(DateTime since)
        {
            var dir = Path.Combine(Root, ".run", "maildir", "new");
            return Directory.Exists(dir)
                ? Directory.GetFiles(dir).Where(f => File.GetLastWriteTimeUtc(f) >= since).Select(File.ReadAllText).ToArray()
                : new string[0];
        }

        public static string WaitForMail(DateTime since, Func<string, bool> match)
        {
            // Polls up to 100 times with 200 ms pauses, about 20 seconds, before giving up.
            for (var i = 0; i < 100; i++)
            {
                var mail = MailsSince(since).FirstOrDefault(match);
                if (mail != null)
                    return mail;
                Thread.Sleep(200);
            }
            throw new Exception("no such mail arrived");
        }
    }
}
