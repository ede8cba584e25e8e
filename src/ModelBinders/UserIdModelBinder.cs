/*
 * Binds an action parameter to the integer id in the caller's "sub" claim, so an action receives
 * the signed-in user's id instead of reading it from the request.
 */
using System;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.Controllers;
using System.Web.Http.Metadata;
using System.Web.Security;

namespace KravMagaMobile.ModelBinders
{
    public class UserIdModelBinder : HttpParameterBinding
    {
        public UserIdModelBinder(HttpParameterDescriptor parameter) : base(parameter)
        {


        }

        public override Task ExecuteBindingAsync(
            ModelMetadataProvider metadataProvider,
            HttpActionContext actionContext,
            CancellationToken cancellationToken)
        {
            if (actionContext.RequestContext.Principal.Identity.IsAuthenticated)
            {
                var identity = (ClaimsIdentity)actionContext.RequestContext.Principal.Identity;
                int userId;
                if (int.TryParse(
                        identity.Claims.FirstOrDefault(p => p.Type == "sub").Value,
                        out userId))
                {
                    // SetValue stores the id as this parameter's bound value for the action.
                    SetValue(actionContext, userId);


                    // The binding completes synchronously, so an already finished task is
                    // returned.
                    return Task.FromResult(userId);
                }
            }

            // Reached when the caller is not authenticated or the claim is not an integer, so the
            // request fails instead of binding a default id.
            throw new UnauthorizedAccessException();
        }
    }
}
