/*
 * Runs a handler built on BaseClientServiceHandler behind a real loopback HttpListener and checks
 * the exact bodies and CORS headers it sends back. ListenerFixture picks a free port, registers
 * one session in the static ServiceUtility.SessionInfo and runs an accept loop. TestHandler goes
 * through the preflight, the request checks, the session lookup and the arguments in that order,
 * and wraps a failed check in a ServiceException. The tests send requests through the fixture's
 * shared HttpClient. Both test classes sit in the collection named after ServiceUtility, so xUnit
 * runs them one after another while they write to its shared session list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Torritix.SupportAssist.Client.SecurityHelper;
using Torritix.SupportAssist.Client.WebServiceLayer.External;
using Torritix.SupportAssist.Client.WebServiceLayer.Utility;
using Xunit;

namespace Torritix.SupportAssist.Client.WebServiceLayer.Tests
{
    /// <summary>
    /// Serves a handler built on BaseClientServiceHandler from a real HttpListener on 127.0.0.1,
    /// handing each request to it on the thread pool as the facade does.
    /// </summary>
    public sealed class ListenerFixture : IDisposable
    {
        /// <summary>
        /// The same id is registered in SessionInfo and sent as s_id, and the tests expect it back
        /// as sessionId in the response body.
        /// </summary>
        public const string SessionId = "test-session";
        private readonly HttpListener listener = new HttpListener();

        public HttpClient Client { get; } = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        public string BaseUrl { get; }

        public ListenerFixture()
        {
            // A kept session lets GetProcessId answer without the TCP-table lookup.
            ServiceUtility.SessionInfo.Add(new KeyValuePair<string, string>(SessionId, "1"));
            // Binding to port 0 lets the system pick a free port. The probe is stopped before the
            // HttpListener registers that port on 127.0.0.1.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            BaseUrl = string.Format("http://127.0.0.1:{0}/", ((IPEndPoint)probe.LocalEndpoint).Port);
            probe.Stop();
            listener.Prefixes.Add(BaseUrl);
            listener.Start();
            var handler = new TestHandler(new TrustedDomain("torritix.com"));
            // The loop ends once Dispose closes the listener. The exceptions that GetContext
            // throws while it shuts down are swallowed, so the loop can then see IsListening as
            // false.
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        HttpListenerContext context = listener.GetContext();
                        // Each request gets its own task, so a slow handler does not hold up the
                        // next GetContext.
                        Task.Run(() => handler.ProcessRequest(context));
                    }
                    catch (HttpListenerException)
                    {
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                }
            });
        }

        public void Dispose()
        {
            listener.Close();
            Client.Dispose();
        }
    }

    /// <summary>
    /// Trusts one host over any scheme, so that the handler's own scheme rule decides.
    /// </summary>
    public class TrustedDomain : ICertificateUtility
    {
        private readonly string trustedHost;

        public TrustedDomain(string trustedHost)
        {
            this.trustedHost = trustedHost;
        }

        /// <summary>
        /// This compares only the host, ordinally, and ignores scheme and port. The test expecting
        /// INVLDHNDL for an http referrer therefore shows that the handler rejects plain http by
        /// itself.
        /// </summary>
        public bool ValidateDomain(string domain)
        {
            return new Uri(domain).Host == trustedHost;
        }

        /// <summary>
        /// TestHandler never checks the browser certificate, so this answer is never used.
        /// </summary>
        public bool IsExecutableFileTrusted(string filePath)
        {
            return false;
        }
    }

    /// <summary>
    /// Joins the base's steps the way a caller does; the browser certificate check is left out,
    /// since its WMI lookup is Windows-only.
    /// </summary>
    public class TestHandler : BaseClientServiceHandler, IClientServiceHandler
    {
        public TestHandler(ICertificateUtility certificateUtility) : base(certificateUtility)
        {
        }

        public void ProcessRequest(HttpListenerContext context)
        {
            if (HandleOptions(context))
            {
                return;
            }
            object response;
            if (BasePreRequisiteCheck(context, out EResponseType type, out EResponseCode code, out string message))
            {
                // The process id is thrown away; only the session id passed out is needed for the
                // arguments.
                GetProcessId(context, out string sessionId);
                response = HandleBaseRequestParams(context, sessionId);
            }
            else
            {
                response = new ServiceException { Code = code.ToString(), Message = message, Type = type.ToString() };
            }
            SendResponse(context, CreateResponseStream(context, response));
        }
    }

    [Collection(nameof(ServiceUtility))]
    public class BaseClientServiceHandlerTests : IClassFixture<ListenerFixture>
    {
        private readonly ListenerFixture fixture;

        public BaseClientServiceHandlerTests(ListenerFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// A null referrer or origin leaves that header out, and a body is sent as UTF-8 text. The
        /// synchronous HttpClient.Send is used, so each call waits for the response.
        /// </summary>
        private HttpResponseMessage Send(HttpMethod method, string pathAndQuery, string referrer = null, string origin = null, string body = null)
        {
            var request = new HttpRequestMessage(method, fixture.BaseUrl + pathAndQuery);
            if (referrer != null)
            {
                request.Headers.Referrer = new Uri(referrer);
            }
            if (origin != null)
            {
                request.Headers.Add("Origin", origin);
            }
            if (body != null)
            {
                request.Content = new StringContent(body, Encoding.UTF8);
            }
            return fixture.Client.Send(request);
        }

        [Fact]
        public async Task AcceptedGetAnswersJsonpWithTheArgumentsAndTheReferrersOrigin()
        {
            var response = Send(HttpMethod.Get, "svc/method?callback=cb&name=value&signature=a&signatureM=b&expires=1&_=2&buster=3&signalrcallback=4&s_id=" + ListenerFixture.SessionId,
                referrer: "https://torritix.com/support/page");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("cb({\"sessionId\":\"test-session\",\"name\":\"value\"})", await response.Content.ReadAsStringAsync());
            Assert.Equal("https://torritix.com", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
        }

        [Fact]
        public async Task PostBodyArrivesAsArgsAndAnInvalidCallbackGivesPlainJson()
        {
            var response = Send(HttpMethod.Post, "svc/method?callback=alert(1)&s_id=" + ListenerFixture.SessionId,
                referrer: "https://torritix.com/", body: "{\"a\":1}");

            Assert.Equal("{\"sessionId\":\"test-session\",\"args\":\"{\\u0022a\\u0022:1}\"}", await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// The rows cover no referrer, an untrusted Origin, the trusted host over http, and a path
        /// with only one segment. NOREFFERER is spelled as the handler sends it.
        /// </summary>
        [Theory]
        [InlineData("svc/method", null, null, "NOREFFERER", "No referrer")]
        [InlineData("svc/method", null, "https://evil.example", "INVLDHNDL", "Unknown referrer")]
        [InlineData("svc/method", "http://torritix.com/", null, "INVLDHNDL", "Unknown referrer")]
        [InlineData("svc", "https://torritix.com/", null, "NOMETHODNAME", "Request must contain service or method name")]
        public async Task RejectedRequestsAnswerTheirCodeAndMessage(string path, string referrer, string origin, string code, string message)
        {
            var response = Send(HttpMethod.Get, path, referrer, origin);

            // A rejection is the serialized ServiceException: Code, Message, Recovery false and
            // Type ConnectionRejected, in that order.
            Assert.Equal("{\"Code\":\"" + code + "\",\"Message\":\"" + message + "\",\"Recovery\":false,\"Type\":\"ConnectionRejected\"}",
                await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public void OptionsRequestAnswersThePreflightHeaders()
        {
            // The Origin, port included, comes back unchanged as Access-Control-Allow-Origin.
            var response = Send(HttpMethod.Options, "svc/method", origin: "https://torritix.com:8443");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("https://torritix.com:8443", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.Equal("origin, x-requested-with, content-type, accept", response.Headers.GetValues("Access-Control-Allow-Headers").Single());
            Assert.Equal("0", response.Headers.GetValues("Access-Control-Max-Age").Single());
            Assert.Equal("true", response.Headers.GetValues("Access-Control-Allow-Credentials").Single());
        }
    }
}
