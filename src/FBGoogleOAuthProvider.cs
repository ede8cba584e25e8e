using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using KravMagaMobile.BLL.Services;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.OAuth;
using Ninject;

namespace KravMagaMobile
{
    /// <summary>
    /// Issues bearer tokens at "/FBGoogle/Token" (see Startup). The user is looked up by the user
    /// name in the request.
    /// </summary>
    public class FBGoogleOAuthProvider : OAuthAuthorizationServerProvider
    {
        private readonly IKernel kernel;

        public FBGoogleOAuthProvider(IKernel kernel)
        {
            this.kernel = kernel;
        }

        /// <summary>
        /// Every client is accepted without checking a client id or secret, so the request moves
        /// straight on to GrantResourceOwnerCredentials.
        /// </summary>
        public override Task ValidateClientAuthentication(OAuthValidateClientAuthenticationContext context)
        {
            context.Validated();

            return Task.FromResult<object>(null);

        }

        public override Task GrantResourceOwnerCredentials(OAuthGrantResourceOwnerCredentialsContext context)
        {
            // Resolved from the kernel for each request. Release() is called on both return paths
            // below and must stay on any new one.
            var authService = kernel.Get<IAuth>();
            
            //Below section gets the basic user data for identity server token generation
            var user = authService.GetUser(context.UserName);

            var form = context.Request.ReadFormAsync();

            if (user == null)
            {
                // "invalid_grant" is the OAuth 2.0 error code for a rejected grant. The client
                // receives an error and no token.
                context.SetError("invalid_grant", "Email not exist");
                authService.Release();
                return Task.FromResult<object>(user);
            }

            // These values reach the client through TokenEndpoint in the token response. They are
            // not claims, so later requests cannot read them from the identity.
            var props = new AuthenticationProperties(new Dictionary<string, string>
            {
                {
                    "id", user.Id.ToString()
                },
                {
                    "name", user.FirstName + " " + user.LastName
                },
                {
                    "profile", user.Profile
                },
                {
                    "role", user.Role.ToString()
                },
                {
                    "paymentstatus", user.PaymentStatus.ToString()
                },
            });



            var identity = new ClaimsIdentity(context.Options.AuthenticationType);
            // AttendanceController and UserIdModelBinder parse "sub" as an int, so it must stay an
            // integer string.
            identity.AddClaim(new Claim("sub", user.Id.ToString()));
            identity.AddClaim(new Claim("UserId", user.Id.ToString()));
            // ClaimTypes.Role is the claim that role checks such as IsInRole read. "UserRole"
            // repeats the same value under a plain name.
            identity.AddClaim(new Claim(ClaimTypes.Role, user.UserType));
            identity.AddClaim(new Claim("UserRole", user.UserType));

            // I am going to send more data which would be used in subsequent web api http requests
            var ticket = new AuthenticationTicket(identity, props);

            context.Validated(ticket);

            authService.Release();
            return Task.FromResult<object>(null);
        }

        public override Task TokenEndpoint(OAuthTokenEndpointContext context)
        {
            // This is the overridden method provided by the token endpoint for additional properties
            // Finding all the auth extra properties and adding them to the response parameters.
            // The element could be seen in the api response

            var properties = context.Properties.Dictionary.Where(p => !p.Key.StartsWith(".")).ToList();
            // ToList() above took a copy, which is why entries can be removed from the dictionary
            // inside this loop. Keys starting with "." are skipped and stay in the properties.
            foreach (var p in properties)
            {
                context.AdditionalResponseParameters.Add(p.Key, p.Value);
                context.Properties.Dictionary.Remove(p.Key);
            }

            return Task.FromResult<object>(null);
        }
    }
}
