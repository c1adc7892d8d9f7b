/*
 * Declares four boolean operations: reporting whether the HTTP listener is running, stopping it,
 * starting it and handling a session change.
 */
namespace Torritix.SupportAssist.Client.Plugin.Esupport.Interface
{
    /// <summary>
    /// Interface to call delegates 
    /// </summary>
    public interface IEsupportInitialization
    {
        bool GetHttpListerRunningStatus();
        bool StopHttpListner();
        bool StartHttpListner();
        bool HandleSessionChange();
    }
}
