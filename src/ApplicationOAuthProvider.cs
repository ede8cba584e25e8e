/*
 * Implements the OWIN OAuth password grant. Every client is accepted. The user's name and password
 * are checked through an IAuth service resolved from the Ninject kernel, and on success a ticket
 * is issued carrying user claims plus a set of profile properties. TokenEndpoint then moves those
 * properties out of the ticket into the token response, so clients receive id, name, role and
 * similar fields beside the access token.
 */
using KravMagaMobile.BLL.Services;
using Microsoft.Owin.Security.OAuth;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Ninject;
using Microsoft.Owin;
namespace KravMagaMobile
{

    public class ApplicationOAuthProvider : OAuthAuthorizationServerProvider
    {
        private readonly IKernel kernel;

        public ApplicationOAuthProvider(IKernel kernel)
        {
            this.kernel = kernel;
        }

        public override Task ValidateClientAuthentication
        (OAuthValidateClientAuthenticationContext context)
        {
            // Validated is called with no checks, so any client id, or none at all, reaches the
            // grant step.
            context.Validated();
            return Task.FromResult<object>(null);
        }

        public override Task GrantResourceOwnerCredentials
        (OAuthGrantResourceOwnerCredentialsContext context)
        {
            // A fresh IAuth is resolved for each grant request, and Release is called on both the
            // failure and the success path before returning.
            var provider = kernel.Get<IAuth>();

            var response = provider.Login(context.UserName, context.Password);

            Task<IFormCollection> formCollection = context.Request.ReadFormAsync();

            // A null Login result is the only failure checked here; it yields invalid_grant and no
            // ticket.
            if (response == null)
            {
                context.SetError("invalid_grant", "The username or password is incorrect.");
                provider.Release();

                return Task.FromResult<object>(response);
            }

            //add properties to response
            var props = new Microsoft.Owin.Security.AuthenticationProperties();

            // Every property value must be a string, and each one later becomes a top-level field
            // of the token response through TokenEndpoint.
            props.Dictionary.Add("id", response.Id.ToString()); //add parameter 1
            props.Dictionary.Add("name", response.FirstName + " " + response.LastName); //add parameter 2
            props.Dictionary.Add("profile", response.Profile); //add parameter 3
            props.Dictionary.Add("role", response.Role.ToString()); //add parameter 4
            props.Dictionary.Add("paymentstatus", response.PaymentStatus.ToString()); //add parameter 5
            props.Dictionary.Add("email", response.Email.ToString()); //add parameter 6
            props.Dictionary.Add("defaultemail", response.DefaultEmail.ToString()); //add parameter 7

            //create new identity object and add claims to it
            var identity = new ClaimsIdentity(context.Options.AuthenticationType);
            identity.AddClaim(new Claim("sub", response.Id.ToString()));
            identity.AddClaim(new Claim("UserId", response.Id.ToString()));
            // UserType goes under the standard role claim type, which role checks such as
            // Authorize with Roles read, and also under the custom UserRole name.
            identity.AddClaim(new Claim(ClaimTypes.Role, response.UserType));
            identity.AddClaim(new Claim("UserRole", response.UserType));
            //create new authentication ticket object and pass the identity and properties objects as parameters to it
            var ticket = new Microsoft.Owin.Security.AuthenticationTicket(identity, props);

            //validate the ticket
            context.Validated(ticket);
            provider.Release();
            return Task.FromResult<object>(null);
        }

        public override Task TokenEndpoint(OAuthTokenEndpointContext context)
        {
            // Keys starting with '.' are the ticket's own entries, such as .issued and .expires,
            // and stay put. ToList copies the rest first, because removing from the dictionary
            // while enumerating it would throw.
            var properties = context.Properties.Dictionary.Where(p => !p.Key.StartsWith(".")).ToList();

            foreach (var p in properties)
            {
                context.AdditionalResponseParameters.Add(p.Key, p.Value);
                // After being copied to the response, each moved key is dropped from the ticket
                // properties.
                context.Properties.Dictionary.Remove(p.Key);
            }

            return Task.FromResult<object>(null);
        }
    }
}
