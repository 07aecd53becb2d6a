using Box.Backstage.Services;
using Box.Backstage.Utils;
using Box.FileSharing;
using Box.GlobalLibrary;
using System;
using System.Net;
using System.Threading;
using System.Timers;

namespace Box.Backstage.Managers
{
    /// <summary>
    /// We should use EventsManager. It encapsulates Event operation, like about event subscribe and cancel.
    /// </summary>
    class EventsManager
    {
        private const int MinRecoveryTimeInterval = 1;
        private const int MaxRecoveryTimeInterval = 60;
        
        /// <summary>
        /// Timer used for recovery after failure.
        /// </summary>
        private System.Timers.Timer _recoveryTimer;
        
        /// <summary>
        /// Active web request for pending events.
        /// </summary>
        private HttpWebRequest _pendingEventsWebRequest;

        /// <summary>
        /// Guards replacing the pending long poll, so that two subscriptions at once leave only one request
        /// </summary>
        private readonly object _longPollLock = new object();

        /// <summary>
        /// Next recovery interval
        /// </summary>
        private int _nextRecoveryTimeInterval;

        /// <summary>
        /// True if long poll cancel requested and it is in progress of being canceled
        /// </summary>
        public bool CancelInProgress;

        public EventHandler EventsReceived;

        public EventsManager()
        {
            CancelInProgress = false;
            _nextRecoveryTimeInterval = MinRecoveryTimeInterval;

            SubscribeUnsubscribeForEvents();
            LoginViewManager.UserLoggedIn += (s, e) => SubscribeUnsubscribeForEvents();
            LoginViewManager.UserLoggedOut += (s, e) => SubscribeUnsubscribeForEvents();
            FileViewManager.DocumentChanged += (s, e) => SubscribeUnsubscribeForEvents();
            FileViewManager.FileTransferCompleted += (s, e) => SubscribeUnsubscribeForEvents();
        }

        private void SubscribeUnsubscribeForEvents()
        {
            if (LoginViewManager.UserIsAuthenticated() && FileViewManager.ActiveDocumentIsBoxFile)
            {
                Logging.LogInfo("SubscribeUnsubscribeForEvents Subscribe for events");
                ThreadPool.QueueUserWorkItem((state) =>
                {
                    try
                    {
                        EventOptions eventOptions = ClientService.EventOptions().ResponseObject;

                        if (eventOptions.Entries.Length > 0)
                        {
                            lock (_longPollLock)
                            {
                                CancelExistingLongPoll();

                                string url = eventOptions.Entries[0].Url;
                                HttpWebRequest request = _pendingEventsWebRequest = (HttpWebRequest)WebRequest.Create(url);

                                request.BeginGetResponse(new AsyncCallback(RespCallback), request);
                            }
                        }
                        else 
                        {
                            Logging.LogError("Didn't get expected response");
                            StartRecoveryTimer();

                        } 
                    }
                    catch (Exception ex)
                    {
                        Logging.LogException(ex, Logging.GetModuleAndMethodName());
                        StartRecoveryTimer();
                    }
                });
            }
            else
            {
                Logging.LogInfo("SubscribeUnsubscribeForEvents User is not logged in or current document is not a box file");
                CancelExistingLongPoll(); 
            }
        }

        /// <summary>
        /// Cancel existing long poll requests
        /// </summary>
        public void CancelExistingLongPoll()
        {
            CancelInProgress = true;
            _nextRecoveryTimeInterval = MinRecoveryTimeInterval;

            if (_pendingEventsWebRequest != null)
            {
                _pendingEventsWebRequest.Abort();
                _pendingEventsWebRequest = null;
            }

            Interlocked.Exchange(ref _recoveryTimer, null)?.Close();

            CancelInProgress = false;
        }

        private void StartRecoveryTimer()
        {
            // the interval counts seconds; a timer before this one is stopped
            Interlocked.Exchange(ref _recoveryTimer, new System.Timers.Timer(_nextRecoveryTimeInterval * 1000))?.Close();
            _recoveryTimer.Elapsed += new ElapsedEventHandler(RecoveryTimer_Elapsed);
            _recoveryTimer.Start();

            _nextRecoveryTimeInterval *= 2;
            if (_nextRecoveryTimeInterval > MaxRecoveryTimeInterval)
            {
                _nextRecoveryTimeInterval = MaxRecoveryTimeInterval;
            } 
        }

        private void RecoveryTimer_Elapsed(Object sender, ElapsedEventArgs e)
        {
            ((System.Timers.Timer)sender).Close();
            // a timer that a cancel cleared or a later timer replaced does not subscribe
            if (Interlocked.CompareExchange(ref _recoveryTimer, null, (System.Timers.Timer)sender) == sender)
            {
                SubscribeUnsubscribeForEvents();
            }
        }

        private void GetEvents()
        {
           CommonFunctions.FireEvent(this, EventsReceived);
        }

        private static void RespCallback(IAsyncResult asynchronousResult)
        {
            try
            {
                EventsManager eventsManager = ServiceLocator.Instance.GetService<EventsManager>();
                if (eventsManager.CancelInProgress == false)
                {
                    // End the request: until its response is closed it holds one of the two connections to the long-poll server
                    ((HttpWebRequest)asynchronousResult.AsyncState).EndGetResponse(asynchronousResult).Close();

                    // Subscribe for next event
                    eventsManager.SubscribeUnsubscribeForEvents();

                    // Get events
                    eventsManager.GetEvents();
                }
            }
            catch (WebException ex)
            {
                Logging.LogException(ex, Logging.GetModuleAndMethodName());
                // a failed poll, unlike one that a cancel aborted, subscribes again after the recovery interval
                if (ex.Status != WebExceptionStatus.RequestCanceled)
                {
                    ServiceLocator.Instance.GetService<EventsManager>().StartRecoveryTimer();
                }
            }
        }

        private static BoxClientService ClientService { get { return ServiceLocator.Instance.GetService<BoxClientService>(); } }
        private static LoginViewManager LoginViewManager { get { return ServiceLocator.Instance.GetService<LoginViewManager>(); } }
        private static FileViewManager FileViewManager { get { return ServiceLocator.Instance.GetService<FileViewManager>(); } }
    }
}
