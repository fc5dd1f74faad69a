using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;

namespace BrimeVel.Http {
    /// <summary>
    /// Answers a request with <c>400 Bad Request</c> and the model state when its model state is
    /// invalid or an action argument (such as a missing body) is <c>null</c>; the action then does not run.
    /// </summary>
    public sealed class ModelStateValidationAttribute : ActionFilterAttribute {

        /// <inheritdoc/>
        public override void OnActionExecuting(HttpActionContext actionContext) {
            foreach (var argument in actionContext.ActionArguments.Where(a => a.Value == null).ToList()) {
                actionContext.ModelState.AddModelError(argument.Key, "A value is required.");
            }
            if (!actionContext.ModelState.IsValid) {
                actionContext.Response = actionContext.Request.CreateErrorResponse(HttpStatusCode.BadRequest, actionContext.ModelState);
            }
        }
    }
}
