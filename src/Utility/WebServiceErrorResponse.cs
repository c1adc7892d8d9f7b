/*
 * Holds the fixed message texts that the web service layer uses for its error replies, with one
 * static property for each failure case.
 */
namespace Torritix.SupportAssist.Client.WebServiceLayer.Utility
{
    public static class WebServiceErrorResponse
    {
        /// <summary>
        /// Every property has a public setter, so any code can replace a message at run time, and
        /// all later readers in the process then see the new text.
        /// </summary>
        public static string LoopBackFailed { get; set; } = "Loopback failed";
        public static string ServiceMethodNameMissing { get; set; } = "Request must contain service or method name";
        public static string ConnectionRejectedInvalidCert { get; set; } = "Invalid certificate";
        public static string FiddlerCapture { get; set; } = "Fiddler is capturing secured requests";
        public static string NoReferrer { get; set; } = "No referrer";
        public static string UnknownReferrer { get; set; } = "Unknown referrer";
        public static string MethodNotSupported { get; set; } = "Method not supported";
        public static string InvalidRequest { get; set; } = "Invalid request method";
        public static string ServiceTagNotFound { get; set; } = "Service tag not found";
        public static string SignatureExpired { get; set; } = "Signature expired";
        public static string SignatureInvalid { get; set; } = "Signature invalid";
        public static string InternalError { get; set; } = "Internal Error occured during processing request.";
        public static string NoSessionId { get; set; } = "No Session Id in the request.";
    }
}
