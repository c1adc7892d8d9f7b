/*
 * Reserves a URL namespace for an account through the HTTP Server API (httpapi.dll), so that the
 * listener can register that URL without running elevated. Windows-only.
 */
#region Imports

using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;

#endregion Imports

namespace Torritix.SupportAssist.Client.WebServiceLayer
{
    /// <summary>
    /// URL reservations of the HTTP Server API
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class ListenerUtility
    {
        #region Native Declarations

        private const uint NO_ERROR = 0;
        private const uint ERROR_ALREADY_EXISTS = 183;
        private const uint HTTP_INITIALIZE_CONFIG = 0x00000002;

        /// <summary>
        /// HTTP_SERVICE_CONFIG_ID value for URL reservation records.
        /// </summary>
        private const int HttpServiceConfigUrlAclInfo = 2;

        [StructLayout(LayoutKind.Sequential)]
        private struct HTTPAPI_VERSION
        {
            public ushort HttpApiMajorVersion;
            public ushort HttpApiMinorVersion;
        }

        /// <summary>
        /// HTTP_SERVICE_CONFIG_URLACL_SET: the URL prefix (KeyDesc) and the SDDL string
        /// (ParamDesc), each a single PWSTR.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct HTTP_SERVICE_CONFIG_URLACL_SET
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pUrlPrefix;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pStringSecurityDescriptor;
        }

        [DllImport("httpapi.dll", SetLastError = true)]
        private static extern uint HttpInitialize(HTTPAPI_VERSION version, uint flags, IntPtr pReserved);

        [DllImport("httpapi.dll", SetLastError = true)]
        private static extern uint HttpSetServiceConfiguration(IntPtr serviceHandle, int configId, [In] ref HTTP_SERVICE_CONFIG_URLACL_SET pConfigInformation, int configInformationLength, IntPtr pOverlapped);

        [DllImport("httpapi.dll", SetLastError = true)]
        private static extern uint HttpDeleteServiceConfiguration(IntPtr serviceHandle, int configId, [In] ref HTTP_SERVICE_CONFIG_URLACL_SET pConfigInformation, int configInformationLength, IntPtr pOverlapped);

        [DllImport("httpapi.dll", SetLastError = true)]
        private static extern uint HttpTerminate(uint flags, IntPtr pReserved);

        #endregion Native Declarations

        /// <summary>
        /// What to do with a URL reservation
        /// </summary>
        public enum HttpServerApiConfigurationAction
        {
            AddOrUpdate
        }

        /// <summary>
        /// Reserves the url for the given account, allowing it to listen there (GENERIC_EXECUTE); an
        /// existing reservation of the same url is replaced. Throws a Win32Exception on failure.
        /// </summary>
        public static void ModifyNamespaceReservation(string url, SecurityIdentifier securityIdentifier, HttpServerApiConfigurationAction action)
        {
            var version = new HTTPAPI_VERSION { HttpApiMajorVersion = 1, HttpApiMinorVersion = 0 };
            uint result = HttpInitialize(version, HTTP_INITIALIZE_CONFIG, IntPtr.Zero);
            if (result != NO_ERROR)
            {
                throw new Win32Exception((int)result);
            }
            try
            {
                var urlAcl = new HTTP_SERVICE_CONFIG_URLACL_SET
                {
                    pUrlPrefix = url,
                    pStringSecurityDescriptor = string.Format("D:(A;;GX;;;{0})", securityIdentifier.Value)
                };
                int size = Marshal.SizeOf(typeof(HTTP_SERVICE_CONFIG_URLACL_SET));
                result = HttpSetServiceConfiguration(IntPtr.Zero, HttpServiceConfigUrlAclInfo, ref urlAcl, size, IntPtr.Zero);
                if (result == ERROR_ALREADY_EXISTS && action == HttpServerApiConfigurationAction.AddOrUpdate)
                {
                    result = HttpDeleteServiceConfiguration(IntPtr.Zero, HttpServiceConfigUrlAclInfo, ref urlAcl, size, IntPtr.Zero);
                    if (result == NO_ERROR)
                    {
                        result = HttpSetServiceConfiguration(IntPtr.Zero, HttpServiceConfigUrlAclInfo, ref urlAcl, size, IntPtr.Zero);
                    }
                }
                if (result != NO_ERROR)
                {
                    throw new Win32Exception((int)result);
                }
            }
            finally
            {
                HttpTerminate(HTTP_INITIALIZE_CONFIG, IntPtr.Zero);
            }
        }
    }
}
