namespace Torritix.SupportAssist.Client.SecurityHelper
{
    /// <summary>
    /// Trust checks that the caller of the web service layer hands in
    /// </summary>
    public interface ICertificateUtility
    {
        /// <summary>
        /// Whether the requesting site, given as scheme://host, is a trusted domain
        /// </summary>
        bool ValidateDomain(string domain);

        /// <summary>
        /// Whether the executable at the given path is signed by a trusted certificate
        /// </summary>
        bool IsExecutableFileTrusted(string filePath);
    }
}
