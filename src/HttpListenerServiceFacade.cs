#region Imports

using Torritix.SupportAssist.Client.Logger;
using Torritix.SupportAssist.Client.WebServiceLayer.Interface;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

#endregion Imports

namespace Torritix.SupportAssist.Client.WebServiceLayer
{
    [ExcludeFromCodeCoverage]
    [SupportedOSPlatform("windows")]
    public class HttpListenerServiceFacade : IHttpListener, IDisposable
    {
        #region Private Declarations

        private readonly ILogger Logger = LogManager.GetLogger(typeof(HttpListenerServiceFacade));

        /// <summary>
        /// Set once by Dispose(bool) so that a second Dispose returns at once.
        /// </summary>
        private bool disposed;

        private readonly object _syncObject = new object();

        /// <summary>
        /// Created by SetPortToListener when null; RestartHttpListener clears it, since a listener
        /// whose Start failed has closed itself, so each restart gets a new one.
        /// </summary>
        private HttpListener _httpListener;

        /// <summary>
        /// Receives every accepted context from ListenerCallback; Stop sets it to null.
        /// </summary>
        private IClientServiceHandler _restServiceHandler;

        /// <summary>
        /// The ports that Start was given; SwapPort replaces it with a rotated copy.
        /// </summary>
        private List<int> servicePorts = new List<int>();

        /// <summary>
        /// The port chosen by the latest SetBasePortInfo; SwapPort uses it to find which entry to
        /// move.
        /// </summary>
        private int currentPort { get; set; }

        /// <summary>
        /// Counts ERROR_ALREADY_EXISTS failures over the whole life of the instance and is never
        /// reset, so Start attempts at most three restarts in total.
        /// </summary>
        private int retry = 0;

        /// <summary>
        /// Win32 ERROR_ALREADY_EXISTS, the code HttpListenerException carries when the URL prefix
        /// is already registered.
        /// </summary>
        private const int ERROR_ALREADY_EXISTS = 183;

        /// <summary>
        /// True from just after the listener starts until Stop or Dispose runs.
        /// </summary>
        private bool isListening = false;

        #endregion Private Declarations

        #region Public Properties

        /// <summary>
        /// Determines whether the HTTP listener is listening
        /// </summary>
        public bool IsListening
        {
            get
            {
                // Taken so this read pairs with the locked write in Stop.
                lock (_syncObject)
                {
                    return isListening;
                }
            }
        }

        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// Http listener servicein contructor
        /// </summary>
        /// <param name="restServiceHandler"> request handler </param>
        public HttpListenerServiceFacade(IClientServiceHandler restServiceHandler)
        {
            _restServiceHandler = restServiceHandler;
        }

        #endregion Public Methods

        private void SetBasePortInfo(List<int> servicePorts)
        {
            Logger.Info("Http listener service facade started");
            // Returns the first listed port with no active TCP listener, or 0 when none is free.
            currentPort = ServiceUtility.FindOpenPort(servicePorts);
            if (currentPort == 0)
            {
                Logger.Error("No port available to run");
            }
            SetPortToListener(currentPort);
        }

        private void SetPortToListener(int portToAssign)
        {
            var url = string.Format("http://{0}:{1}/", "127.0.0.1", portToAssign);
            // WorldSid is the well-known Everyone SID, passed to the namespace reservation
            // together with the URL.
            var securityIdentifier = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            ListenerUtility.ModifyNamespaceReservation(url, securityIdentifier, ListenerUtility.HttpServerApiConfigurationAction.AddOrUpdate);

            if (_httpListener == null)
            {
                _httpListener = new HttpListener();
            }
            _httpListener.Prefixes.Add(url);
        }

        private void RestartHttpListener()
        {
            Logger.Info("Http listener service facade restarted");
            _httpListener = null;
            // SwapPort moves the port that failed to the end of the stored list, so FindOpenPort
            // tries the others first.
            int newPort = ServiceUtility.FindOpenPort(SwapPort());
            SetPortToListener(newPort);
            // Start looks up a port again over the rotated list, adds its prefix to the new
            // listener and enters the accept loop.
            Start(servicePorts);
        }

        private List<int> SwapPort()
        {
            Logger.Info("Swapping the port now.");
            // currentPort must be in the stored list, since IndexOf gives -1 otherwise and
            // RemoveAt throws. For example, stored {5000, 5001, 5002} with current 5001 becomes
            // {5000, 5002, 5001}.
            var index = servicePorts.IndexOf(currentPort);
            List<int> tmp = new List<int>(servicePorts);
            tmp.RemoveAt(index);
            tmp.Add(currentPort);
            SwapValue(tmp);
            // Returns the field, which SwapValue has just replaced with the rotated copy.
            return servicePorts;
        }

        private void SwapValue(List<int> tmp)
        {
            servicePorts = tmp;
        }

        /// <summary>
        /// Starts http listening
        /// </summary>
        public void Start(List<int> servicePorts)
        {
            try
            {
                Logger.Info("BEGIN : Starting HttpListener");
                this.servicePorts = servicePorts;
                // Picks the port and registers its prefix; a prefix already held elsewhere makes
                // the Start call below throw HttpListenerException.
                SetBasePortInfo(servicePorts);
                _httpListener.Start();
                isListening = true;
                if (!_httpListener.IsListening)
                {
                    Thread.Sleep(300);
                }
                // The loop blocks the calling thread, so Start returns only after the listener
                // stops or an exception ends it. Each pass posts one BeginGetContext and waits for
                // it, so only one accept is pending at a time while request work runs on the
                // thread pool.
                while (_httpListener.IsListening)
                {
                    Logger.Debug("New  Request received");
                    IAsyncResult result = _httpListener.BeginGetContext(new AsyncCallback(ListenerCallback), _httpListener);
                    result.AsyncWaitHandle.WaitOne();
                    result.AsyncWaitHandle.Close();
                    Logger.Debug(" Request processed");
                }
                Logger.Info("END : Http listener started");
            }
            catch (HttpListenerException e)
            {
                // Only an already-registered prefix leads to a retry. On the first such failure
                // retry becomes 1 and RestartHttpListener runs; on the fourth failure, or on any
                // other error code, the service is stopped instead.
                if (e.ErrorCode == ERROR_ALREADY_EXISTS)
                {
                    retry++;
                    if (retry <= 3)
                    {
                        RestartHttpListener();      //call restart method
                    }
                    else
                    {
                        Stop();
                        Logger.Error("An exception occurred while Starting HttpListener : " + e.Message);
                    }

                }
                else
                {
                    Stop();
                    Logger.Error("An exception occurred while Starting HttpListener : " + e.Message);
                }
            }
            catch (Exception ex)
            {
                // Any other failure stops the service, and Stop logs and swallows its own errors.
                Stop();
                Logger.Error("An exception occurred while Starting HttpListener : " + ex.Message);
            }
        }

        /// <summary>
        /// Runs when an accept completes. Task.Run moves the handler work off this thread, so
        /// Start's loop can post the next accept at once. EndGetContext throws once the listener
        /// has been stopped, and that error is only logged below.
        /// </summary>
        protected void ListenerCallback(IAsyncResult result)
        {
            Task.Run(() =>
            {
                try
                {
                    Logger.Debug("Processing  request");
                    var context = _httpListener.EndGetContext(result);
                    _restServiceHandler.ProcessRequest(context);
                }
                catch (Exception e)
                {
                    Logger.Error("An exception occurred while executing ListenerCallback : " + e.Message);
                }
            });
        }

        /// <summary>
        /// Stops http listening
        /// </summary>
        public void Stop()
        {
            Logger.Info("Stopping HttpListener");
            try
            {
                // The lock makes concurrent Stop calls run one after another.
                lock (_syncObject)
                {
                    if (_httpListener != null)
                    {
                        // Checking IsListening first skips Stop on a listener that never started
                        // or has already stopped.
                        if (_httpListener.IsListening)
                        {
                            _httpListener.Stop();
                        }

                        // Only the handler reference is released here; the listener itself is
                        // closed by Dispose.
                        _restServiceHandler = null;
                    }
                    isListening = false;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("An exception occurred while Stopping application : " + ex.Message);
            }
        }

        /// <summary>
        /// Releases resources, closes/disposes web server if applicable.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // No finalizer is declared here; the call keeps the standard pattern for derived
            // classes that add one.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases resources, closes/disposes web server based on argument passed.
        /// </summary>
        /// <param name="disposing">
        /// True to close/dispose the web server; otherwise, False.
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            // Makes repeat Dispose calls no-ops.
            if (disposed)
            {
                return;
            }
            if (disposing)
            {
                if (_httpListener != null)
                {
                    // Stop ends the accept loop in Start, and Close then releases the listener's
                    // resources. A listener whose Start failed has closed itself, and Stop would
                    // throw ObjectDisposedException on it.
                    if (_httpListener.IsListening)
                    {
                        _httpListener.Stop();
                    }
                    _httpListener.Close();
                }
            }

            isListening = false;
            disposed = true;
        }
    }
}
