using Torritix.SupportAssist.Client.WebServiceLayer.External;
using System.Collections.Generic;

namespace Torritix.SupportAssist.Client.WebServiceLayer.Interface
{
    /// <summary>
    /// interface to define methods in HttpListener
    /// </summary>
    public interface IHttpListener
    {
        void Start(List<int> servicePorts);

        bool IsListening { get; }

        void Stop();
    }
}
