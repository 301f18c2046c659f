/*
 * Base class for API controllers, whose unhandled action exceptions go through
 * ApiExceptionFilterAttribute.
 */
using Microsoft.AspNetCore.Mvc;
using Oblatec.Web.Infrastructure;

namespace Oblatec.Web.Controllers.API
{
    [ApiExceptionFilterAttribute]
    public abstract class ApiController : Controller
    {
        
        protected ApiController()
        {
        }
    }
}
