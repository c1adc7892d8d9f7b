using System;

namespace Torritix.SupportAssist.Client.WebServiceLayer.Interface
{
    /// <summary>
    /// Interface to set the respective properities based on the client
    /// </summary>
    public interface IProjectHelper
    {
        Tuple<string, string> PopulateClientVersionAndType();

        bool CanExecuteESupportAssistRequest(string serviceMethod);

        bool CanEnableDsdPort();
    }
}
