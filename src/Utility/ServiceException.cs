/*
 * Plain data shape for a service error, holding a code, message, recovery flag and type.
 */
namespace Torritix.SupportAssist.Client.WebServiceLayer.Utility
{
    public class ServiceException
    {
        public string Code { get; set; }
        public string Message { get; set; }
        public bool Recovery { get; set; }
        public string Type { get; set; }
        public ServiceException()
        {
        }
    }
}
