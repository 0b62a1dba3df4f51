/*
 * Exposes a Web API surface that answers two health-check GETs itself and passes every POST body
 * unchanged to one service object held by the controller. The five Process operations take and
 * return arrays, so a client can send several requests in one call. The three Request operations
 * handle one request at a time. Each method is reached by its own name through the action-based
 * route template registered at startup.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Web.Http;
using MAGNEFLEX.Core;

namespace MAGNEFLEX.Lib.Controllers
{
    public class MAGNEFLEXController : ApiController, IMAGNEFLEX
    {
        /// <summary>
        /// Web API's default activation builds a new controller for each request, so each request
        /// gets its own service instance.
        /// </summary>
        MAGNEFLEXService m_Service = new MAGNEFLEXService();

        [HttpGet]
        public IEnumerable<string> CheckHealth()
        {
            return new string[] { "TelsaLio MAGNEFLEX WEBAPI", "OK" };
        }

        /// <summary>
        /// With the optional id in the route, a URL that ends in an id selects this overload, and
        /// one without it selects the parameterless one.
        /// </summary>
        [HttpGet]
        public string CheckHealth(int id)
        {
            return "OK";
        }

        [HttpPost]
        public ProcessReferenceIDResponse[] ProcessReferenceID(ProcessReferenceIDRequest[] ProcessReferenceIDRequest) { return m_Service.ProcessReferenceID(ProcessReferenceIDRequest); }

        [HttpPost]
        public ProcessTokenResponse[] ProcessToken(ProcessTokenRequest[] ProcessTokenRequest) { return m_Service.ProcessToken(ProcessTokenRequest); }

        [HttpPost]
        public ProcessEMVSREDResponse[] ProcessEMVSRED(ProcessEMVSREDRequest[] ProcessEMVSREDRequest) { return m_Service.ProcessEMVSRED(ProcessEMVSREDRequest); }

        [HttpPost]
        public ProcessManualCardResponse[] ProcessManualCard(ProcessManualCardRequest[] ProcessManualCardRequest) { return m_Service.ProcessManualCard(ProcessManualCardRequest); }

        [HttpPost]
        public ProcessCardSwipeResponse[] ProcessCardSwipe(ProcessCardSwipeRequest[] ProcessCardSwipeRequest) { return m_Service.ProcessCardSwipe(ProcessCardSwipeRequest); }

        [HttpPost]
        public RequestSignatureResponse RequestSignature(RequestSignatureRequest RequestSignatureRequest) { return m_Service.RequestSignature(RequestSignatureRequest); }

        [HttpPost]
        public RequestSendCommandResponse RequestSendCommand(RequestSendCommandRequest RequestSendCommandRequest) { return m_Service.RequestSendCommand(RequestSendCommandRequest); }

        [HttpPost]
        public RequestEMVTagsResponse RequestEMVTags(RequestEMVTagsRequest RequestEMVTagsRequest) { return m_Service.RequestEMVTags(RequestEMVTagsRequest); }
    }
}
