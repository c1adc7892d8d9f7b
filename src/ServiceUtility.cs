/*
 * Finds a free port from a candidate list by comparing it with the machine's active TCP listeners,
 * returning 0 when none is found. It also keeps a process-wide map from session ids to browser
 * process ids. Entries in the map are filled the first time a session is seen and reused on every
 * later call.
 */
#region Imports

using Torritix.SupportAssist.Client.Logger;
using Torritix.SupportAssist.Client.WebServiceLayer.External;
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;

#endregion Imports

namespace Torritix.SupportAssist.Client.WebServiceLayer
{
    /// <summary>
    /// Utility class for web service
    /// </summary>
    public static class ServiceUtility
    {
        /// <summary>
        /// Shared by all callers in the process. Each entry pairs a session id with the browser
        /// process id found for it, and entries are never removed.
        /// </summary>
        public static List<KeyValuePair<string, string>> SessionInfo { get; set; } = new List<KeyValuePair<string, string>>();

        public static string ServiceTag { get; set; } = string.Empty;

        private static readonly ILogger Logger = LogManager.GetLogger(typeof(ServiceUtility));

        #region Public Methods

        /// <summary>
        /// Finds an open port from the ports list
        /// </summary>
        /// <param name="servicePorts"> list of service ports to search </param>
        /// <returns> an open port if exist, otherwise 0. </returns>
        public static int FindOpenPort(IEnumerable<int> servicePorts)
        {
            var activePort = 0;
            try
            {
                Logger.Info("Finding open port");
                // The listener list is a snapshot taken once per call.
                var properties = IPGlobalProperties.GetIPGlobalProperties();
                var activeTcpListeners = new List<System.Net.IPEndPoint>();
                activeTcpListeners.AddRange(properties.GetActiveTcpListeners());

                foreach (var servicePort in servicePorts)
                {
                    // A port counts as free when no active TCP listener uses it on any local
                    // address. For example, with {5000, 5001} and 5000 in use, the result is 5001.
                    if (activeTcpListeners.FindAll(t => t.Port == servicePort).Count < 1)
                    {
                        activePort = servicePort;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and yields 0, the same value as when no port is free;
                // empty input also yields 0.
                Logger.Error("An exception occured while Finding Open Port : " + ex.Message);
            }
            Logger.Debug("Open Port is : " + activePort);
            return activePort;
        }

        public static string ValidateSession(string sessionId, int localPort, int remotePort)
        {
            // Only the first call for a session id looks up the browser process from the
            // connection's ports; later calls return the stored id even if the ports differ.
            if (!SessionInfo.Exists(x => x.Key == sessionId))
            {
                string browserPid = new TcpConnectionHelper().GetBrowserProcessId(localPort, remotePort);
                SessionInfo.Add(new KeyValuePair<string, string>(sessionId, browserPid));
            }

            return SessionInfo.Find(x => x.Key == sessionId).Value;
        }

        #endregion Public Methods
    }
}
