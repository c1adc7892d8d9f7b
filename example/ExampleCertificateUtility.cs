/*
 * The example caller's trust checks: the torritix.com site over https, and browsers whose
 * executable carries an Authenticode signature with a trusted chain.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Torritix.SupportAssist.Client.SecurityHelper;
using Torritix.SupportAssist.Client.Utilities;

namespace Torritix.SupportAssist.Client.WebServiceLayer.Example
{
    public class ExampleCertificateUtility : ICertificateUtility
    {
        /// <summary>
        /// True for https://torritix.com and its subdomains
        /// </summary>
        public bool ValidateDomain(string domain)
        {
            return Uri.TryCreate(domain, UriKind.Absolute, out Uri uri)
                && uri.Scheme.EqualsIgnoreCase(Uri.UriSchemeHttps)
                && (uri.Host.EqualsIgnoreCase("torritix.com") || uri.Host.EndsWith(".torritix.com", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// True when the file's Authenticode certificate builds a trusted chain
        /// </summary>
        public bool IsExecutableFileTrusted(string filePath)
        {
            try
            {
                using (var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath)))
                using (var chain = new X509Chain())
                {
                    return chain.Build(certificate);
                }
            }
            catch (CryptographicException)
            {
                return false;
            }
        }
    }
}
