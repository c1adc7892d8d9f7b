/*
 * The example caller of the web service layer: serves requests on the first free port of those
 * given on the command line, until the listener stops.
 */
using System.Linq;
using System.Runtime.Versioning;

namespace Torritix.SupportAssist.Client.WebServiceLayer.Example
{
    [SupportedOSPlatform("windows")]
    public static class Program
    {
        public static void Main(string[] args)
        {
            var handler = new ExampleServiceHandler(new ExampleCertificateUtility());
            using (var facade = new HttpListenerServiceFacade(handler))
            {
                // Blocks while the listener serves.
                facade.Start(args.Select(int.Parse).ToList());
            }
        }
    }
}
