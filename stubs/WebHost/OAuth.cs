// Stand-in for Microsoft.Owin.Security and Microsoft.Owin.Security.OAuth: the password-grant token endpoint and bearer authentication, tokens protected by MachineKey.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Security;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.OAuth;
using Newtonsoft.Json;

namespace Microsoft.Owin.Security
{
    public class AuthenticationProperties
    {
        public AuthenticationProperties()
            : this(new Dictionary<string, string>())
        {
        }

        public AuthenticationProperties(IDictionary<string, string> dictionary)
        {
            Dictionary = dictionary;
        }

        public IDictionary<string, string> Dictionary { get; }
    }

    public class AuthenticationTicket
    {
        public AuthenticationTicket(ClaimsIdentity identity, AuthenticationProperties properties)
        {
            Identity = identity;
            Properties = properties;
        }

        public ClaimsIdentity Identity { get; }

        public AuthenticationProperties Properties { get; }
    }
}

namespace Microsoft.Owin.Security.OAuth
{
    public class OAuthAuthorizationServerOptions
    {
        public PathString TokenEndpointPath { get; set; }

        /// <summary>
        /// Ignored by this stub, unlike Katana, where it enables the authorize endpoint.
        /// </summary>
        public PathString AuthorizeEndpointPath { get; set; }

        public OAuthAuthorizationServerProvider Provider { get; set; }

        public TimeSpan AccessTokenExpireTimeSpan { get; set; } = TimeSpan.FromMinutes(20);

        public bool AllowInsecureHttp { get; set; }

        public string AuthenticationType { get; set; } = "Bearer";
    }

    public class OAuthAuthorizationServerProvider
    {
        public virtual Task ValidateClientAuthentication(OAuthValidateClientAuthenticationContext context)
        {
            return Task.CompletedTask;
        }

        public virtual Task GrantResourceOwnerCredentials(OAuthGrantResourceOwnerCredentialsContext context)
        {
            return Task.CompletedTask;
        }

        public virtual Task TokenEndpoint(OAuthTokenEndpointContext context)
        {
            return Task.CompletedTask;
        }
    }

    public class BaseValidatingContext
    {
        internal BaseValidatingContext(IOwinRequest request, OAuthAuthorizationServerOptions options)
        {
            Request = request;
            Options = options;
        }

        public IOwinRequest Request { get; }

        public OAuthAuthorizationServerOptions Options { get; }

        public bool IsValidated { get; private set; }

        public string Error { get; private set; }

        public string ErrorDescription { get; private set; }

        public bool Validated()
        {
            IsValidated = true;
            return true;
        }

        public void SetError(string error, string errorDescription)
        {
            Error = error;
            ErrorDescription = errorDescription;
            IsValidated = false;
        }
    }

    public class OAuthValidateClientAuthenticationContext : BaseValidatingContext
    {
        internal OAuthValidateClientAuthenticationContext(IOwinRequest request, OAuthAuthorizationServerOptions options)
            : base(request, options)
        {
        }
    }

    public class OAuthGrantResourceOwnerCredentialsContext : BaseValidatingContext
    {
        internal OAuthGrantResourceOwnerCredentialsContext(IOwinRequest request, OAuthAuthorizationServerOptions options, string userName, string password)
            : base(request, options)
        {
            UserName = userName;
            Password = password;
        }

        public string UserName { get; }

        public string Password { get; }

        public AuthenticationTicket Ticket { get; private set; }

        public bool Validated(AuthenticationTicket ticket)
        {
            Ticket = ticket;
            return Validated();
        }
    }

    public class OAuthTokenEndpointContext
    {
        internal OAuthTokenEndpointContext(AuthenticationProperties properties)
        {
            Properties = properties;
        }

        public AuthenticationProperties Properties { get; }

        public IDictionary<string, object> AdditionalResponseParameters { get; } = new Dictionary<string, object>();
    }
}

namespace Owin
{
    public static class OAuthBearerTokenExtensions
    {
        private static readonly string[] Purposes = { "Microsoft.Owin.Security.OAuth", "Access_Token", "v1" };

        public static IAppBuilder UseOAuthBearerTokens(this IAppBuilder app, OAuthAuthorizationServerOptions options)
        {
            return app.Use((context, next) =>
            {
                var path = context.Request.AppRelativeCurrentExecutionFilePath.Substring(1) + context.Request.PathInfo;
                if (string.Equals(path, options.TokenEndpointPath.Value, StringComparison.OrdinalIgnoreCase)
                    && (options.AllowInsecureHttp || context.Request.IsSecureConnection))
                    return IssueToken(context, options);
                var header = context.Request.Headers["Authorization"];
                if (header != null && header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && context.User?.Identity.IsAuthenticated != true)
                {
                    var principal = Unprotect(header.Substring(7).Trim());
                    if (principal != null)
                    {
                        context.User = principal;
                        Thread.CurrentPrincipal = principal;
                    }
                }
                return next();
            });
        }

        private static async Task IssueToken(HttpContext context, OAuthAuthorizationServerOptions options)
        {
            var form = context.Request.Form;
            var request = new OwinRequest(context.Request);
            var client = new OAuthValidateClientAuthenticationContext(request, options);
            await options.Provider.ValidateClientAuthentication(client);
            if (!client.IsValidated)
            {
                WriteJson(context, 400, Error(client.Error ?? "invalid_client", client.ErrorDescription));
                return;
            }
            // Only the password grant is handled, and any other grant type gets
            // unsupported_grant_type, while Katana calls the provider's matching Grant method.
            if (form["grant_type"] != "password")
            {
                WriteJson(context, 400, Error("unsupported_grant_type", null));
                return;
            }
            var grant = new OAuthGrantResourceOwnerCredentialsContext(request, options, form["username"], form["password"]);
            await options.Provider.GrantResourceOwnerCredentials(grant);
            if (!grant.IsValidated || grant.Ticket == null)
            {
                WriteJson(context, 400, Error(grant.Error ?? "invalid_grant", grant.ErrorDescription));
                return;
            }
            // Katana stamps the ticket properties with issue and expiry times before this call;
            // the stub leaves Properties as the grant set them.
            var endpoint = new OAuthTokenEndpointContext(grant.Ticket.Properties);
            await options.Provider.TokenEndpoint(endpoint);
            var answer = new Dictionary<string, object>
            {
                { "access_token", Protect(grant.Ticket.Identity, DateTime.UtcNow + options.AccessTokenExpireTimeSpan) },
                { "token_type", "bearer" },
                { "expires_in", (long)options.AccessTokenExpireTimeSpan.TotalSeconds }
            };
            foreach (var parameter in endpoint.AdditionalResponseParameters)
                answer[parameter.Key] = parameter.Value;
            WriteJson(context, 200, answer);
        }

        private static Dictionary<string, object> Error(string error, string description)
        {
            var answer = new Dictionary<string, object> { { "error", error } };
            if (description != null)
                answer["error_description"] = description;
            return answer;
        }

        private static void WriteJson(HttpContext context, int status, Dictionary<string, object> answer)
        {
            context.Response.StatusCode = status;
            context.Response.CacheControl = "no-cache";
            context.Response.ContentType = "application/json;charset=UTF-8";
            context.Response.Write(JsonConvert.SerializeObject(answer));
        }

        /// <summary>
        /// Only the expiry, the authentication type and each claim's type and value go into the
        /// token. Katana's ticket format also keeps the name and role claim types, the claims'
        /// issuers and value types, and the ticket's properties.
        /// </summary>
        private static string Protect(ClaimsIdentity identity, DateTime expires)
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(expires.Ticks);
                writer.Write(identity.AuthenticationType);
                foreach (var claim in identity.Claims)
                {
                    writer.Write(claim.Type);
                    writer.Write(claim.Value);
                }
                writer.Flush();
                return HttpServerUtility.UrlTokenEncode(MachineKey.Protect(stream.ToArray(), Purposes));
            }
        }

        private static ClaimsPrincipal Unprotect(string token)
        {
            try
            {
                using (var reader = new BinaryReader(new MemoryStream(MachineKey.Unprotect(HttpServerUtility.UrlTokenDecode(token), Purposes))))
                {
                    if (new DateTime(reader.ReadInt64(), DateTimeKind.Utc) < DateTime.UtcNow)
                        return null;
                    var identity = new ClaimsIdentity(reader.ReadString());
                    while (reader.BaseStream.Position < reader.BaseStream.Length)
                        identity.AddClaim(new Claim(reader.ReadString(), reader.ReadString()));
                    return new ClaimsPrincipal(identity);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
