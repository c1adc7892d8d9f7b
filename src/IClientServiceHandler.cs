using System.Net;

namespace Torritix.SupportAssist.Client.WebServiceLayer
{
    /// <summary>
    /// Interface for the handlers which process the incoming http requests
    /// </summary>
    public interface IClientServiceHandler
    {
        void ProcessRequest(HttpListenerContext context);
    }
}
