/*
 * The example caller of the web service layer: the request handler that the rest of the client
 * would hand to HttpListenerServiceFacade. It has no service methods of its own and answers the
 * request's arguments.
 */
using System.Net;
using Torritix.SupportAssist.Client.SecurityHelper;
using Torritix.SupportAssist.Client.WebServiceLayer.External;
using Torritix.SupportAssist.Client.WebServiceLayer.Utility;

namespace Torritix.SupportAssist.Client.WebServiceLayer.Example
{
    /// <summary>
    /// Joins the base's steps: preflight, request checks, session, browser certificate, arguments
    /// </summary>
    public class ExampleServiceHandler : BaseClientServiceHandler, IClientServiceHandler
    {
        public ExampleServiceHandler(ICertificateUtility certificateUtility) : base(certificateUtility)
        {
        }

        public void ProcessRequest(HttpListenerContext context)
        {
            if (HandleOptions(context))
            {
                return;
            }
            object response;
            if (!BasePreRequisiteCheck(context, out EResponseType eResponseType, out EResponseCode eResponseCode, out string returnCode))
            {
                response = new ServiceException { Code = eResponseCode.ToString(), Message = returnCode, Type = eResponseType.ToString() };
            }
            else
            {
                string processId = GetProcessId(context, out string sessionId);
                if (!ValidateClientCertificate(processId))
                {
                    response = new ServiceException
                    {
                        Code = EResponseCode.INVLDCERT.ToString(),
                        Message = WebServiceErrorResponse.ConnectionRejectedInvalidCert,
                        Type = EResponseType.ConnectionRejected.ToString()
                    };
                }
                else
                {
                    response = HandleBaseRequestParams(context, sessionId);
                }
            }
            SendResponse(context, CreateResponseStream(context, response));
        }
    }
}
