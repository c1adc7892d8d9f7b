/*
 * Shared request handling for local web service handlers built on HttpListener.
 * BasePreRequisiteCheck gates a request on a loopback endpoint, a Referer or Origin that passes
 * ValidateHostDomain, and a path with a service and a method segment. HandleOptions answers CORS
 * preflight requests. HandleBaseRequestParams gathers query and POST-body arguments under the
 * session id that GetProcessId supplies. CreateResponseStream turns a result object into JSON,
 * wrapped as JSONP when a valid callback is given, and SendResponse writes those bytes with an
 * allowed-origin header and closes the response. GetAllowedOrigin and UrlReferrerCheck both prefer
 * the Referer and fall back to the Origin header.
 */
using Torritix.SupportAssist.Client.SecurityHelper;
using Torritix.SupportAssist.Client.Utilities;
using Torritix.SupportAssist.Client.WebServiceLayer.Utility;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using AppConstants = Torritix.SupportAssist.Client.WebServiceLayer.Utility.AppConstants;

namespace Torritix.SupportAssist.Client.WebServiceLayer.External
{
    /// <summary>
    /// This is a base class containing buisness logic common to all derived classes.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class BaseClientServiceHandler
    {
        /// <summary>
        /// Set once by the constructor and consulted by ValidateHostDomain, for the referrer's
        /// domain, and by ValidateClientCertificate, for the client executable.
        /// </summary>
        protected readonly SecurityHelper.ICertificateUtility certificateUtility;
        protected readonly Logger.ILogger Logger = Torritix.SupportAssist.Client.Logger.LogManager.GetLogger(typeof(BaseClientServiceHandler));
        /// <summary>
        /// Replaced by a new stream each time CreateResponseStream serializes non-null data, so it
        /// holds the JSON bytes of the most recent serialization on this instance.
        /// </summary>
        protected MemoryStream responseObjStream;

        public BaseClientServiceHandler(ICertificateUtility _certificateUtility)
        {
            certificateUtility = _certificateUtility;
        }

        #region Protected Methods

        /// <summary>
        /// This method checks whether the request is sent from loopback 
        /// For browser v2 and above, it validates the referee and url
        /// It also validates the service name and method name in URL
        /// </summary>
        protected bool BasePreRequisiteCheck(HttpListenerContext context, out EResponseType eResponseType, out EResponseCode eResponseCode, out string returnCode)
        {
            // Each rejecting branch sets all three out values and returns false; true is returned
            // only after every check passes, with the outs left at NONE, None and empty.
            bool success = false;
            eResponseCode = EResponseCode.NONE;
            eResponseType = EResponseType.None;
            returnCode = string.Empty;
            //Check for loopback
            if (!IPAddress.IsLoopback(context.Request.LocalEndPoint.Address))
            {
                Logger.Error("Loopback Failed.");
                eResponseType = EResponseType.ConnectionRejected;
                eResponseCode = EResponseCode.LOOPBKFAIL;
                returnCode = WebServiceErrorResponse.LoopBackFailed;
                return success;
            }
            // validate urlreferral and url
            Uri urlReferrer=UrlReferrerCheck(context);                      
            // The referrer comes from the Referer header or else from an absolute Origin URI, so a
            // request with neither, or with an Origin that does not parse, is rejected here.
            if (urlReferrer == null || String.IsNullOrEmpty(urlReferrer.Host))
            {
                Logger.Error("Referer is Null. Request rejected");
                eResponseType = EResponseType.ConnectionRejected;
                eResponseCode = EResponseCode.NOREFFERER;
                returnCode = WebServiceErrorResponse.NoReferrer;
                return success;
            }
            // Referrer domain, request host and both schemes are all checked in
            // ValidateHostDomain; see that method for the accepted combination.
            if (!ValidateHostDomain(context.Request.Url, urlReferrer))
            {
                Logger.Error("Domain validation Failed");
                eResponseType = EResponseType.ConnectionRejected;
                eResponseCode = EResponseCode.INVLDHNDL;
                returnCode = WebServiceErrorResponse.UnknownReferrer;
                return success;
            }
            // GetComponents with UriComponents.Path omits the leading slash, so "/svc/method"
            // gives ["svc", "method"]. "/svc" gives one segment and "/svc/" an empty second one,
            // and both are rejected; extra segments are allowed.
            string[] segments = context.Request.Url.GetComponents(UriComponents.Path,UriFormat.Unescaped).Split("/");
            if (segments.Length < 2 || String.IsNullOrEmpty(segments[0]) || String.IsNullOrEmpty(segments[1]))
            {
                Logger.Error("URL not valid.");
                eResponseType = EResponseType.ConnectionRejected;
                eResponseCode = EResponseCode.NOMETHODNAME;
                returnCode = WebServiceErrorResponse.ServiceMethodNameMissing;
                return success;
            }
            success =true;
            return success;
        }

        /// <summary>
        /// This method handles HTTP Options action type.
        /// </summary>
        protected bool HandleOptions(HttpListenerContext context)
        {
            //For HTTP OPTIONS request, that does not have callback param, Making dummy response and returning
            if (context.Request.HttpMethod.ToUpperInvariant().Equals(AppConstants.OPTIONS))
            {
                // An empty chunked body is written; status and CORS headers are then set on the
                // same response before it is closed.
                byte[] responseBytes = Encoding.UTF8.GetBytes(string.Empty);
                context.Response.SendChunked = true;
                context.Response.OutputStream.Write(responseBytes, 0, responseBytes.Length);
                context.Response.StatusCode = 200;
                //setting headers
                string uri = GetAllowedOrigin(context);
                context.Response.Headers.Add(AppConstants.ALLOW_ORIGIN, uri);

                context.Response.Headers.Add(AppConstants.ALLOW_HEADERS, AppConstants.ALLOW_HEADERS_VALUE);
                context.Response.Headers.Add(AppConstants.ALLOW_METHODS, AppConstants.ALLOW_METHODS_VALUE);
                // A max age of 0 tells the browser not to cache this preflight result.
                context.Response.Headers.Add(AppConstants.ALLOW_MAXAGE, "0");
                context.Response.Headers.Add(AppConstants.ALLOW_CREDENTIALS, "true");
                //Closes the output stream
                context.Response.OutputStream.Flush();
                context.Response.OutputStream.Close();
                context.Response.OutputStream.Dispose();
                context.Response.Close();
                // True means the response is already complete and closed; false means the request
                // was not OPTIONS and nothing was written.
                return true;
            }
            return false;
        }

        protected string GetAllowedOrigin(HttpListenerContext context)
        {
            try
            {
                Uri urlRef;
                if (context.Request.UrlReferrer == null)
                {
                    // Without a Referer the Origin header is used; if that header is also missing,
                    // the Uri constructor throws and the catch below supplies the fallback.
                    urlRef = new Uri(context.Request.Headers.Get(AppConstants.ORIGIN));
                }
                else
                {
                    urlRef = context.Request.UrlReferrer;
                }
                
                if (urlRef.Port == 80 || urlRef.Port == 443)
                {
                    return string.Format("{0}://{1}", urlRef.Scheme, urlRef.Host);
                }
                return string.Format("{0}://{1}:{2}", urlRef.Scheme, urlRef.Host, urlRef.Port);
            }
            catch (Exception ex)
            {
                //if any exception return torritix.com
                Logger.Error("Exception occured in the get allow origin method: " + ex.Message);
                // Any failure yields a fixed fallback origin instead of an exception, so both
                // callers always get a header value.
                return "https://torritix.com";
            }
        }

        /// <summary>
        /// Loads the parameters from query string and includes sessionID in the Dictionary
        /// </summary>
        protected Dictionary<string, string> ParseParameters(System.Collections.Specialized.NameValueCollection parameters, string sessionId)
        {
            Logger.Debug("Parsing parameters");
            // Keys are case-insensitive and sessionId goes in first, so a query key "sessionid" in
            // any case makes Add throw an ArgumentException.
            var args = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

            args.Add(BaseRequestArgs.sessionId.ToString(), sessionId);

            if (parameters.HasKeys())
            {
                //cannot use parameters.AllKeys as it was throwing null reference exception when even one of the request parameters is null (ex. callback=null)
                foreach (string key in parameters.Keys)
                {
                    // Null keys and these control keys are dropped. Only "signaturem" is compared
                    // ignoring case; the rest are exact-case, so "Callback" is kept as an
                    // argument.
                    if (key != null && key != "signature" &&
                          !key.EqualsIgnoreCase("signaturem") &&
                          key != "expires" && key != "callback" &&
                          key != "_" && key != "buster" &&
                          key != "signalrcallback" && key != "s_id")
                    {
                        args.Add(key, parameters[key]);
                    }
                }
            }
            return args;
        }

        /// <summary>
        /// Create the byte stream to be sent in response
        /// </summary>

        protected byte[] CreateResponseStream(HttpListenerContext context, Object responseData)
        {
            Logger.Info("Creating the response stream");
            // Read straight from the query string, because ParseParameters removes "callback" from
            // the argument dictionary.
            var callback = context.Request.QueryString["callback"];
            byte[] responseBytes = null;
            var response = context.Response;
            
            try
            {
                if (responseData != null)
                {
                    // The length is fixed instead of chunked, because SendResponse sets
                    // ContentLength64. The JavaScript content type also covers the JSONP form.
                    response.SendChunked = false;
                    response.ContentType = "text/javascript; charset=utf-8";
                    var serializeOptions = JsonSerializerOptionsUtility.JsonSerializeWriteOptions();
                    responseObjStream = new MemoryStream();
                    using (var utf8JsonWriter = new Utf8JsonWriter(responseObjStream, new JsonWriterOptions { Indented = false }))
                    {
                        JsonSerializer.Serialize(utf8JsonWriter, responseData, serializeOptions);
                    }
                    var responseByteData = responseObjStream.ToArray();
                    string responseText = Encoding.UTF8.GetString(responseByteData);
                    // With callback "app.done" and JSON {"a":1} the body becomes
                    // app.done({"a":1}). An invalid callback name falls back to plain JSON rather
                    // than an error.
                    if (callback != null && IsValidCallbackName(callback))
                    {
                        responseBytes = Encoding.UTF8.GetBytes(string.Format("{0}({1})", callback, responseText));
                    }
                    else
                    {
                        responseBytes = Encoding.UTF8.GetBytes(responseText);
                    }
                    // AbsolutePath keeps the leading slash, so "/svc/method" splits into ["",
                    // "svc", "method"], hence indexes 1 and 2 here. A shorter path throws inside
                    // the try, which is logged after responseBytes was already set.
                    string[] segments = context.Request.Url.AbsolutePath.Split('/');
                    Logger.Info(string.Format("Final Response Data - Servicename : {0} , Methodname : {1} is {2}", segments[1], segments[2], responseText));
                }
            }
            catch (Exception ex)
            {
                Logger.Error("An exception occured while creating response data : " + ex.Message);
            }
            // Null when responseData is null or serialization throws; SendResponse then returns
            // without sending anything.
            return responseBytes;
        }

        /// <summary>
        /// Checks that the callback is a plain or dotted JavaScript identifier
        /// </summary>
        private static bool IsValidCallbackName(string callback)
        {
            if (string.IsNullOrEmpty(callback))
            {
                return false;
            }
            // "app.done_1" passes. "1cb" fails on its leading digit, "a..b" on its empty part, and
            // "cb()" on its parentheses, so only identifier text ever precedes the wrapping
            // parentheses.
            foreach (string part in callback.Split('.'))
            {
                if (part.Length == 0 || char.IsDigit(part[0]))
                {
                    return false;
                }
                foreach (char c in part)
                {
                    if (!(char.IsAsciiLetterOrDigit(c) || c == '_' || c == '$'))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// This method send the response after constructing them from respective derived class overrides
        /// </summary>
        protected void SendResponse(HttpListenerContext context, byte[] responseBytes)
        {
            try
            {
                // On null bytes or an unwritable stream, this returns without setting headers,
                // writing or closing the response.
                if (responseBytes == null || context.Response.OutputStream == null || !context.Response.OutputStream.CanWrite)
                {
                    return;
                }
               
                string uri = GetAllowedOrigin(context);
                
                context.Response.Headers.Add(AppConstants.ALLOW_ORIGIN, uri);
                Logger.Info(string.Format("Final Response sent with status code - {0}", context.Response.StatusCode));
                //Specify the length of the content in the body of the response.
                context.Response.ContentLength64 = responseBytes.Length;
                context.Response.OutputStream.Write(responseBytes, 0, responseBytes.Length);
                

                context.Response.StatusCode = 200;
                //Closes the output stream
                context.Response.OutputStream.Flush();
                context.Response.OutputStream.Close();
                context.Response.OutputStream.Dispose();
                context.Response.Close();
                
            }
            catch (HttpListenerException ex)
            {
                Logger.Error("An HttpListenerException occured while sending response : " + ex.Message);
            }
            catch (Exception ex)
            {
                Logger.Error("An exception occured while sending response : " + ex.Message);
            }
        }

        protected Uri UrlReferrerCheck(HttpListenerContext context)
        {
            Uri urlRef=null;
            // The Referer is preferred. Origin is used only when that header exists and parses as
            // an absolute URI; otherwise TryCreate leaves the result null.
            if (context.Request.UrlReferrer == null)
            {
                Logger.Info("the URL referrer is null");
                List<string> headerKeys = new List<string>();
                headerKeys.AddRange(context.Request.Headers.AllKeys);
                if (headerKeys.Contains(AppConstants.ORIGIN))
                {
                    Uri.TryCreate(context.Request.Headers.Get(AppConstants.ORIGIN), UriKind.Absolute, out urlRef);
                }
            }
            else
            {
                urlRef = context.Request.UrlReferrer;
            }

            return urlRef;

        }

        protected bool ValidateHostDomain(Uri request, Uri urlReferrer)
        {
            string requestingHost = string.Format("{0}://{1}", urlReferrer.Scheme.Trim(), urlReferrer.Host.Trim());
            if (certificateUtility.ValidateDomain(requestingHost))
            {
                if ((request.Host.EqualsIgnoreCase("127.0.0.1")
                   || request.Host.EqualsIgnoreCase("localhost")))
                {
                    if ((request.Scheme.EqualsIgnoreCase("http")
                        && urlReferrer.Scheme.EqualsIgnoreCase("https")))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        protected bool ValidateClientCertificate(string processId)
        {
            Logger.Info("Validating browser exe certificate");
            bool isClientAppTrusted = false;
            try
            {
                // A null or non-numeric id makes int.Parse throw; the catch logs it and false is
                // returned.
                int clientProcessId = int.Parse(processId);
                string clientAppPath = GetMainModuleFilepath(clientProcessId);
                Logger.Info("processId for browser validation " + processId);
                isClientAppTrusted = certificateUtility.IsExecutableFileTrusted(clientAppPath);
                Logger.Info("client AppPath for browser validation " + clientAppPath);
                Logger.Info("Is Executable File Trusted " + isClientAppTrusted);
            }
            catch (Exception ex)
            {
                Logger.Error("An exception occured while executing ValidateClientCertificate : " + ex.Message);
            }
            return isClientAppTrusted;
        }

        protected Dictionary<string, string> HandleBaseRequestParams(HttpListenerContext context, string sessionId)
        {
            Dictionary<string, string> arguments = ParseParameters(context.Request.QueryString, sessionId);
            Encoding encoding = context.Request.ContentEncoding;
            // If http called in POST mode, extract body also.
            if (context.Request.HttpMethod == "POST")
            {
                string requestBody;
                // Decoded with the request's declared ContentEncoding and read to the end in one
                // pass.
                using (StreamReader reader = new StreamReader(context.Request.InputStream, encoding))
                {
                    requestBody = reader.ReadToEnd();                    
                }
                if (!string.IsNullOrEmpty(requestBody))
                {
                    if (arguments == null)
                    {
                        arguments = new Dictionary<string, string>();
                    }

                    // The whole raw body is stored under "args"; a query key already named "args"
                    // (any case) makes Add throw.
                    arguments.Add(BaseRequestArgs.args.ToString(), requestBody);
                }
            }
            return arguments;
        }

        protected string GetMainModuleFilepath(int processId)
        {
            Logger.Info("getting ExecutablePath");
            // Queries WMI's Win32_Process; processId is an int, so only digits enter the query
            // text.
            using (var searcher = new ManagementObjectSearcher("SELECT ProcessId, ExecutablePath FROM Win32_Process WHERE ProcessId = " + processId))
            {
                using (var results = searcher.Get())
                {
                    // Returns null when no process matches the id; otherwise the ExecutablePath
                    // property is returned as is.
                    var mo = results.Cast<ManagementObject>().FirstOrDefault();
                    if (mo != null)
                    {
                        return (string)mo["ExecutablePath"];
                    }
                }
            }
            return null;
        }

        protected string GetProcessId(HttpListenerContext context,out string _sessionId)
        {
            Logger.Debug("getting process id..");
            // Both ports of the connection go to ServiceUtility.ValidateSession together with the
            // session id.
            int remotePort = context.Request.RemoteEndPoint.Port;
            int localPort = context.Request.LocalEndPoint.Port;
            // An s_id from the query is reused as the session id. Otherwise a new one is
            // generated, and it is handed back through the out parameter for
            // HandleBaseRequestParams.
            if (context.Request.QueryString["s_id"] != null)
            {
                _sessionId = context.Request.QueryString["s_id"];
            }
            else
            {
                _sessionId=CreateGuid.GenerateSessionId(CreateGuid.SessionIdKey.OpenUrl);
            }
            return ServiceUtility.ValidateSession(_sessionId, localPort,remotePort);
        }
        #endregion
    }
}
