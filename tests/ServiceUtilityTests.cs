/*
 * Checks ServiceUtility's port search and its session lookup. The class shares the ServiceUtility
 * collection because it also writes to the static SessionInfo.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Torritix.SupportAssist.Client.WebServiceLayer.Tests
{
    [Collection(nameof(ServiceUtility))]
    public class ServiceUtilityTests
    {
        [Fact]
        public void FindOpenPortSkipsAPortInUseAndGivesZeroWhenNoneIsFree()
        {
            // held stays bound for the whole test. free is bound only to learn a port number and
            // is stopped at once, so that port is open again.
            var held = new TcpListener(IPAddress.Loopback, 0);
            held.Start();
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int heldPort = ((IPEndPoint)held.LocalEndpoint).Port;
            int freePort = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            try
            {
                Assert.Equal(freePort, ServiceUtility.FindOpenPort(new List<int> { heldPort, freePort }));
                Assert.Equal(0, ServiceUtility.FindOpenPort(new List<int> { heldPort }));
            }
            finally
            {
                held.Stop();
            }
        }

        [Fact]
        public void ValidateSessionReturnsTheBrowserIdKeptForTheSession()
        {
            ServiceUtility.SessionInfo.Add(new KeyValuePair<string, string>("kept-session", "4242"));

            // The id 4242 kept for the session is expected back, whatever ports 1 and 2 are.
            Assert.Equal("4242", ServiceUtility.ValidateSession("kept-session", 1, 2));
        }
    }
}
