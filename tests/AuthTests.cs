/*
 * Exercises the token endpoints and how they govern protected routes, over real HTTP calls. A
 * password grant or an email-only grant must answer the user's details and an access token, and
 * that token must then open a protected level list. A wrong password, an unknown email, a missing
 * token or a token with one character changed must be turned away. The last test checks CORS: a
 * preflight OPTIONS request and a plain GET that carry an Origin header must both get that origin
 * echoed back.
 */
using System.Net;
using System.Net.Http;
using Xunit;
using static KravMagaMobile.Tests.Api;

namespace KravMagaMobile.Tests
{
    public class AuthTests
    {
        [Fact]
        public void PasswordGrantAnswersTheUserAndOpensAuthorizedActions()
        {
            // The password grant answers the user's id, name and email along with the bearer
            // token, so a client learns who signed in without a second call.
            var answer = TokenResponse("Token", "inst1", "pass1").Ok();
            Assert.Equal("bearer", answer.GetProperty("token_type").GetString());
            Assert.Equal("1", answer.GetProperty("id").GetString());
            Assert.Equal("Avi Cohen", answer.GetProperty("name").GetString());
            Assert.Equal("avi@example.test", answer.GetProperty("email").GetString());
            // The fresh token is used at once on a protected route, and the first level read back
            // must be the seeded Yellow level.
            var levels = Get("api/students/levels", answer.GetProperty("access_token").GetString()).Ok();
            Assert.Equal("Yellow", levels[0].GetProperty("name").GetString());
        }

        [Fact]
        public void WrongPasswordIsRefused()
        {
            var response = TokenResponse("Token", "inst1", "wrong");
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Equal("invalid_grant", response.Json().GetProperty("error").GetString());
        }

        [Fact]
        public void FBGoogleTokenFindsTheUserByEmail()
        {
            // The email-based grant sends an empty password, so the user is found by email alone;
            // the answer carries the seeded row's id and a role of 3.
            var answer = TokenResponse("FBGoogle/Token", "dana@example.test", "").Ok();
            Assert.Equal("101", answer.GetProperty("id").GetString());
            Assert.Equal("3", answer.GetProperty("role").GetString());
            Assert.Equal(HttpStatusCode.OK, Get("api/students/levels", answer.GetProperty("access_token").GetString()).StatusCode);

            var unknown = TokenResponse("FBGoogle/Token", "nobody@example.test", "");
            Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
            Assert.Equal("Email not exist", unknown.Json().GetProperty("error_description").GetString());
        }

        [Fact]
        public void MissingOrAlteredTokenIsUnauthorized()
        {
            Assert.Equal(HttpStatusCode.Unauthorized, Get("api/students/levels").StatusCode);
            var token = Token();
            // The character at index 20 is swapped for a different letter (A becomes B, anything
            // else becomes A), so the altered token differs from the real one in exactly one place
            // and must fail validation.
            var altered = token.Substring(0, 20) + (token[20] == 'A' ? 'B' : 'A') + token.Substring(21);
            Assert.Equal(HttpStatusCode.Unauthorized, Get("api/students/levels", altered).StatusCode);
        }

        [Fact]
        public void PreflightRequestIsAnsweredWithCorsHeaders()
        {
            var request = new HttpRequestMessage(HttpMethod.Options, "api/students/levels");
            request.Headers.Add("Origin", "http://app.example.test");
            request.Headers.Add("Access-Control-Request-Method", "GET");
            request.Headers.Add("Access-Control-Request-Headers", "authorization");
            var response = Http.Send(request);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // Contains is used rather than Equal because the header may hold several values; the
            // requested header name must be allowed back as well.
            Assert.Contains("http://app.example.test", response.Headers.GetValues("Access-Control-Allow-Origin"));
            Assert.Contains("authorization", response.Headers.GetValues("Access-Control-Allow-Headers"));

            var get = new HttpRequestMessage(HttpMethod.Get, "api/countries?lang=1");
            get.Headers.Add("Origin", "http://app.example.test");
            // A plain GET needs no preflight but must still carry exactly one allowed origin, so a
            // duplicated header value would fail this Equal.
            Assert.Equal(new[] { "http://app.example.test" }, Http.Send(get).Headers.GetValues("Access-Control-Allow-Origin"));
        }
    }
}
