/*
 * Holds the header names and values the base handler uses. Origin is read when no Referer exists,
 * OPTIONS marks preflight requests, and the Access-Control names and values make up the CORS
 * headers on responses.
 */
namespace Torritix.SupportAssist.Client.WebServiceLayer.Utility
{
    /// <summary>
    /// Header names and values used in the web service responses
    /// </summary>
    public static class AppConstants
    {
        public const string ORIGIN = "Origin";
        public const string OPTIONS = "OPTIONS";
        public const string ALLOW_ORIGIN = "Access-Control-Allow-Origin";
        public const string ALLOW_HEADERS = "Access-Control-Allow-Headers";
        public const string ALLOW_HEADERS_VALUE = "origin, x-requested-with, content-type, accept";
        public const string ALLOW_METHODS = "Access-Control-Allow-Methods";
        public const string ALLOW_METHODS_VALUE = "POST, GET, OPTIONS";
        public const string ALLOW_MAXAGE = "Access-Control-Max-Age";
        public const string ALLOW_CREDENTIALS = "Access-Control-Allow-Credentials";
    }
}
