/*
 * Web API controller with no members of its own, with CORS allowed for any origin, header and
 * method.
 */
using MAGNEFLEX.Lib.Controllers;
using System.Web.Http;
using System.Web.Http.Cors;
using System.Web.Http.Description;

namespace RENTEREL.Host.Service
{
    [EnableCors(origins: "*", headers: "*", methods: "*")]
    public class RENTERELHostController : MAGNEFLEXController
    {
    }
}
