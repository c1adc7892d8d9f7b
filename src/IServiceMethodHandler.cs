using System.Collections.Generic;

namespace Torritix.SupportAssist.Client.WebServiceLayer
{
    /// <summary>
    /// Interface for the plugin which handles all the methods in the plugin
    /// </summary>
    public interface IServiceMethodHandler
    {
        object CallServiceMethod(string service, string methodName, Dictionary<string, string> arguments);
    }
}
