/*
 * Defines two alert actions. TrayNotification runs on the client: when a change enters the
 * triggering state, it calls delegates supplied by the tray app to turn the icon red or show a
 * popup. When a change enters the other state, or when the action stops, it turns the icon back if
 * it had turned it red. WebRestCall renders its address and body templates when an alert fires and
 * queues the request. One long-running background task sends the queued requests in order, removes
 * each one only after its send completes and waits RetrySeconds before retrying a failure.
 * PerformStart must run before PerformAction, because it creates the queue and the worker, and
 * PerformStop cancels the worker and wakes it from either wait.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.IO;
using Seldevel.Alerts.Conditions;
using MetaUI;
using Seldevel.Settings;
using System.Security.Principal;
using Seldevel.Common;
using Seldevel.Alerts;
using Seldevel.Model;
using System.Threading;
using System.Threading.Tasks;
using CoreLib;

namespace Seldevel.Alerts.Actions
{
    /// <summary>
    /// The Tray notification alert action instructs the tray app to alert the user when the alert is triggered 
    /// this can be in the form of a popup notification message or a Red icon in the Tray icon.  When used in combination 
    /// they will appear as if they are connected.  
    /// </summary>
    public class TrayNotification : AlertAction
    {
        /// <summary>
        /// Sets StateTrigger to AlwaysNotifyAction; PerformAction still acts only when didChange is
        /// true.
        /// </summary>
        public TrayNotification()
            : base()
        {
            StateTrigger = ConditionStateTrigger.AlwaysNotifyAction;
        }

        /// <summary>
        /// Supplied by the tray app; it receives true to make the icon red and false to restore it.
        /// </summary>
        public delegate void PerformTrayIconChangeDelegate(bool makeRed);

        /// <summary>
        /// Supplied by the tray app to show a notification; showRedIcon carries ChangeIconRed so
        /// the popup and the red icon can appear together.
        /// </summary>
        public delegate void PerformTrayNotificationDelegate(string title, string message, bool showRedIcon);
        
        /// <summary>
        /// Set when this action turns the icon red and cleared when it restores it, so that
        /// PerformStop restores only an icon this action changed.
        /// </summary>
        bool _hasRegisteredRedIcon;
        #region Members to support various aspects of alert (name, description etc.)
        public override string TypeID
        {
            get { return "TrayNotification"; }
        }

        public override string TypeName
        {
            get
            {
                return "Tray Notification";
            }
        }

        /// <summary>
        /// Indicates the alert action will do something to an object in the current application context, 
        /// and thus must be performed at the client (in the Tray app). 
        /// </summary>
        public override bool ClientSide
        {
            get { return true; }
        }
        #endregion

        #region Propeties as specified by Alert that must be saved to disk
        /// <summary>
        /// Determines whether Change tray icon to red
        /// </summary>
        [Setting("true")]
        public bool ChangeIconRed { get; set; }

        /// <summary>
        /// If true Display tray message and popup balloon message
        /// </summary>
        [Setting("true")]
        public bool ShouldPopupMessage { get; set; }

        /// <summary>
        /// Alert messeage content. 
        /// </summary>
        [Setting("Alert on " + "{{Host.PreferredName}}")]
        public string PopupMessageTemplate { get; set; }

        /// <summary>
        /// Not saved with the settings. The tray app must assign both delegates before the action
        /// runs, because invoking an unassigned delegate throws NullReferenceException.
        /// </summary>
        [MetaSettingIgnore]
        public PerformTrayNotificationDelegate PerformTrayNotification { get; set; }

        [MetaSettingIgnore]
        public PerformTrayIconChangeDelegate PerformTrayIconChange { get; set; }
        #endregion

        public override void PerformAction(XmlFileLoader state, bool didChange, ITraceEventArgs traceEventArgs)
        {
            // A change into XmlFileLoader.dataMap turns the icon red first and then sends the
            // popup; a call with didChange false does nothing in either state.
            if (state == XmlFileLoader.dataMap && didChange)
            {
                //Change the tray icon to 'Red'
                if (ChangeIconRed)
                {
                    _hasRegisteredRedIcon = true;
                    PerformTrayIconChange(true);
                }

                //Send tray notification
                if (ShouldPopupMessage)
                {
                    var alertBalloonMessage = CreateAlertMessage();
                    // The title is the localized prefix followed by the name of the owning alert.
                    var title = SeldevelLocalization.AlertActionFrom_ + Alert.Name;
                    SendTrayNotification(title, alertBalloonMessage, ChangeIconRed);
                }
            }
            else if (state == XmlFileLoader.previousAddress && didChange)
            {
                // A change into XmlFileLoader.previousAddress restores the icon only when this
                // action is set to change it; this transition sends no popup.
                if (ChangeIconRed)
                {
                    _hasRegisteredRedIcon = false;
                    PerformTrayIconChange(false);
                }
            }
        }

        //Send the Tray notification
        void SendTrayNotification(string title, string message, bool showRedIcon)
        {
            PerformTrayNotification(title, message, showRedIcon);
        }

        private string CreateAlertMessage()
        {
            return RenderTemplate(PopupMessageTemplate);
        }

        public override string PerformTestAlert()
        {
            // A test always sends one notification: the rendered popup text when popups are on, a
            // red-icon notice when only the icon option is on, and otherwise the default test
            // message.
            var title = SeldevelLocalization.NetScan_AlertTest_TrayIconTitle;
            var message = SeldevelLocalization.NetScan_AlertTest_TrayIconMessage;

            if (ShouldPopupMessage)
            {
                //Send tray popup message
                message = CreateAlertMessage();
            }
            else if (ChangeIconRed)
            {
                //Send message to change the tray icon to 'Red'
                message = SeldevelLocalization.NetScan_AlertTest_TrayIconMessage2;
            }

            SendTrayNotification(title, message, ChangeIconRed);
            
            // Returns null, so the caller gets no result text.
            return null;
        }

        protected override void PerformStart()
        {
            // Do nothing
        }

        /// <summary>
        /// Restores the icon only if this action turned it red.
        /// </summary>
        protected override void PerformStop()
        {
            // Reset the icon to 'Normal' if the icon was changed by the alert
            if (_hasRegisteredRedIcon)
                PerformTrayIconChange(false);
        }

        /// <summary>
        /// Calls neither delegate and only records a localized note that the notification might not
        /// be shown here.
        /// </summary>
        public override void StubPerformAction(XmlFileLoader state, bool didChange, ITraceEventArgs traceEventArgs)
        {
            LastPerformResultDescription = SeldevelLocalization.AlertAction_TestConsole_MightNotBeDisplayedHere;
        }
    }

    public class WebRestCall : AlertAction
    {
        #region Nested classes
        /// <summary>
        /// One pending request: the fully rendered URL and, for methods other than GET, the body
        /// content; both are fixed when the alert fires.
        /// </summary>
        class RestRequestIem
        {
            public string Address { get; set; }
            public HttpContent Data { get; set; }
        }
        #endregion
        /// <summary>
        /// PerformStart creates a new queue, so requests left over from an earlier run are dropped;
        /// PerformAction enqueues, and RestCallServicer peeks and dequeues.
        /// </summary>
        private ConcurrentQueue<RestRequestIem> _restRequestQueue;
        /// <summary>
        /// A manual-reset event, so it stays signalled while the queue has items and the worker
        /// keeps draining without new signals; the worker resets it when it finds the queue empty.
        /// </summary>
        private readonly ManualResetEvent _waitEvent = new ManualResetEvent(false);
        /// <summary>
        /// Cuts the retry delay short; PerformStop sets it so that a worker waiting out
        /// RetrySeconds wakes at once.
        /// </summary>
        private readonly AutoResetEvent _retryEvent = new AutoResetEvent(false);
        /// <summary>
        /// Replaced on each PerformStart; the worker reads its token once when it starts, so
        /// cancelling this source stops only that worker.
        /// </summary>
        private CancellationTokenSource _cancelToken = new CancellationTokenSource();

        public WebRestCall()
        {
        }

        #region Members that support name for alert
        public override string TypeID
        {
            get { return "WebRestCall"; }
        }

        public override string TypeName
        {
            get { return "RESTful web call"; }
        }
        #endregion

        #region Propeties as specified by Alert that must be saved to disk
        [Setting("https://api.rest-dummy.test/?hostname={{Host.PreferredName}}")]
        public string RestAddress { get; set; }
        [Setting("GET")]
        public string RestMethod { get; set; }
        [Setting("Form")]
        public string RestDataType { get; set; }
        [Setting("example_only=true\ntarget_description={{Host.FullDisplayName}}\nmessage=Alert on {{DestinationHost.PreferredName}}!")]
        public string Body { get; set; }
        /// <summary>
        /// Delay in seconds before the worker retries a failed send; zero retries at once.
        /// </summary>
        [Setting("60")]
        public int RetrySeconds { get; set; }
        /// <summary>
        /// When true, a trigger is dropped while any earlier request is still queued, so a failing
        /// endpoint does not build up one queued copy per trigger.
        /// </summary>
        [Setting("true")]
        public bool DiscardDuplicateFailures { get; set; }
        /// <summary>
        /// Minimum number of seconds between requests; zero or less turns throttling off.
        /// </summary>
        [Setting(0)]
        public double MaxRequestFrequency { get; set; }

        /// <summary>
        /// PerformRestRequest sets this just before each send, including sends that then fail; the
        /// throttle measures from this time.
        /// </summary>
        public DateTime LastRequestDateTime { get; set; }
        #endregion

        #region Overriden members that are expected to do work
        /// <summary>
        /// Counts the triggers the throttle has skipped since the last queued request; it is reset
        /// to zero each time a request is queued.
        /// </summary>
        public int ConditionFailedCount { get; set; }

        public override string PerformTestAlert()
        {
            var resultMessage = string.Empty;
            try
            {
                // Runs the request on the thread pool and blocks until it finishes, so the test
                // reports either the response text or the message of the innermost exception.
                resultMessage = Task.Run(async () =>
                {
                    var restRequestItem = CreateRestRequestItem();
                    return await PerformRestRequest(restRequestItem);
                }).GetAwaiter().GetResult(); //.Result wraps exception with AggregationException 
            }
            catch (Exception ex)
            {
                var faultEx = ex;
                // Unwraps nested exceptions so the message shown is the root cause, for example a
                // socket error inside an HttpRequestException.
                while (faultEx.InnerException != null)
                {
                    faultEx = faultEx.InnerException;
                }
                resultMessage = faultEx.Message;
            }
            //trim long messages
            if (resultMessage.Length > 1000)
            {
                // Messages over 1000 characters keep their first 1000 characters plus " ...", so a
                // 1500-character response comes back as 1004 characters.
                resultMessage = resultMessage.Substring(0, 1000) + " ...";
            }
            return resultMessage;
        }
        
        private RestRequestIem CreateRestRequestItem()
        {
            // UriBuilder parses RestAddress; an address that is not a valid URI throws
            // UriFormatException, which PerformTestAlert reports and PerformAction lets propagate.
            var requestUri = new UriBuilder(RestAddress);
            //url encode the query value
            var query = requestUri.Query.TrimStart('?').Split('&');
            var newQuery = new StringBuilder();
            foreach (var keyValue in query)
            {
                // Empty pieces from doubled or trailing '&' are dropped, so "a=1&&b=2&" becomes
                // "a=1&b=2".
                if (string.IsNullOrEmpty(keyValue)) continue;
                var eqIndex = keyValue.IndexOf('=');
                if (newQuery.Length > 0)
                {
                    newQuery.Append('&');
                }
                // Only pieces with a non-empty name before '=' are rendered; a bare flag such as
                // "debug", or a piece that starts with '=', is copied unchanged.
                if (eqIndex > 0)
                {
                    // The value is unescaped before rendering so that escaped template text is
                    // matched, then escaped again, so rendered text such as "my host" is sent as
                    // "my%20host".
                    var value = Uri.UnescapeDataString(keyValue.Substring(eqIndex + 1));
                    // With throttling on, the value is rendered with the default data; with
                    // throttling off, the data source also carries ConditionFailedCount for the
                    // template to use.
                    if (MaxRequestFrequency > 0)
                    {
                        value = Uri.EscapeDataString(RenderTemplate(value));                        
                    }
                    else
                    {
                        var templateDataSource = CreateDefaultTemplateDataSource();
                        templateDataSource.ConditionFailedCount = ConditionFailedCount;
                        value = Uri.EscapeDataString(RenderTemplate(value, templateDataSource));
                    }
                    newQuery.Append(keyValue.Substring(0, eqIndex) + '=' + value);
                }
                else
                {
                    newQuery.Append(keyValue);
                }
            }

            // The rebuilt query replaces the original one, and UriBuilder adds the '?' back.
            requestUri.Query = newQuery.ToString();
            var url = requestUri.ToString();

            HttpContent data = null;
            // Only methods other than GET carry a body; GetBody picks the content type from
            // RestDataType.
            if (RestMethod != "GET")
            {
                data = GetBody(Body, RestDataType);
            }
            return new RestRequestIem() { Address = url, Data = data };
        }

        private async Task<string> PerformRestRequest(RestRequestIem restRequestItem)
        {
            string resultMessage;
            // HttpMethod accepts any method token, so a RestMethod value other than the standard
            // verbs is sent as written.
            var message = new HttpRequestMessage(new HttpMethod(RestMethod), restRequestItem.Address);
            // Credentials written in the URL as user:password@host become a Basic Authorization
            // header that carries the Base64 of that user info.
            var userInfo = new Uri(restRequestItem.Address).UserInfo;
            if (!string.IsNullOrEmpty(userInfo))
            {
                var authData = Convert.ToBase64String(Encoding.ASCII.GetBytes(userInfo));
                message.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", authData);
            }
            if (restRequestItem.Data != null)
            {
                message.Content = restRequestItem.Data;
            }
            var client = new HttpClient(new HttpClientHandler());
            // Recorded before the send, so the throttle window starts even if the send throws.
            LastRequestDateTime = DateTime.Now;
            // SendAsync throws only for transport failures. An HTTP error status such as 500
            // returns normally, so the worker counts that request as sent and dequeues it.
            var result = await client.SendAsync(message);

            // The localized format receives the numeric status, its enum name and two line breaks,
            // for example 404 and NotFound; the response body is appended after it.
            resultMessage = string.Format(SeldevelLocalization.EBPVSI, (int)result.StatusCode, result.StatusCode, Environment.NewLine, Environment.NewLine);
            try
            {
                var content = await result.Content.ReadAsStringAsync();
                resultMessage = resultMessage + content;
            }
            catch (Exception ex)
            {
                // A failure while reading the body keeps the status text and appends the localized
                // note with the exception message, so the whole call does not fail.
                resultMessage = resultMessage + SeldevelLocalization.d1i04 + ex.Message;
            }
            return resultMessage;
        }

        private FormUrlEncodedContent BodyAsFormContent(string body)
        {
            var formData = new Dictionary<string, string>();
            // Each non-blank line is one field, split on the first '=' only, so "q=a=b" gives key
            // q and value a=b; keys are trimmed, but values are kept as written, including any
            // trailing carriage return.
            var bodyLines = body.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var bodyLine in bodyLines)
            {
                if (string.IsNullOrEmpty(bodyLine.Trim()))
                    continue;
                // Empty parts are dropped, so "key=" gives one part and an empty value, and
                // "=value" gives one part that becomes the key "value" with an empty value.
                var keyValue = bodyLine.Split(new char[] { '=' }, 2, StringSplitOptions.RemoveEmptyEntries);
                if (keyValue.Length == 2)
                {
                    // Only values that contain the template marker are rendered; a later duplicate
                    // key overwrites an earlier one.
                    if (keyValue[1].Contains(SeldevelLocalization.lnV))
                    {
                        formData[keyValue[0].Trim()] = RenderTemplate(keyValue[1]);
                    }
                    else
                    {
                        formData[keyValue[0].Trim()] = keyValue[1];
                    }
                }
                else
                {
                    formData[keyValue[0].Trim()] = "";
                }
            }

            // FormUrlEncodedContent encodes the pairs as application/x-www-form-urlencoded.
            var data = new FormUrlEncodedContent(formData);
            return data;
        }

        /// <summary>
        /// Walks the JSON tree in place and replaces each string property value that contains the
        /// template marker with its rendered text; numbers, booleans and nulls are left alone.
        /// </summary>
        private void RenderJsonAsTemplates(Newtonsoft.Json.Linq.JToken input)
        {
            foreach (var token in input)
            {
                var jproperty = token as Newtonsoft.Json.Linq.JProperty;
                if (jproperty != null)
                {
                    //if the target prop value type is a string and there are templates to render then render
                    //otherwise assume other prop value types are scalars such as Boolean, Int etc.
                    if (jproperty.Value.Type == Newtonsoft.Json.Linq.JTokenType.String)
                    {
                        if (jproperty.Value.ToString().Contains(SeldevelLocalization.lnV))
                        {
                            jproperty.Value = new Newtonsoft.Json.Linq.JValue(RenderTemplate(jproperty.Value.ToString()));
                        }
                    }
                    else if (jproperty.Value.Type == Newtonsoft.Json.Linq.JTokenType.Array)
                    {
                        // Enumerating a property yields its single value token, which the branch
                        // for non-property tokens then descends into.
                        RenderJsonAsTemplates(jproperty);
                    }
                    else if (jproperty.Value.Type == Newtonsoft.Json.Linq.JTokenType.Object)
                    {
                        RenderJsonAsTemplates(jproperty);
                    }
                }
                else if (token != null)
                {
                    // Array elements and nested objects arrive here; a string that sits directly
                    // in an array has no children, so it is not rendered.
                    RenderJsonAsTemplates(token);
                }
            }
        }

        /// <summary>
        /// Determines type of body content to create and returns respective HttpContent
        /// </summary>
        private HttpContent GetBody(string body, string type = null)
        {
            // A missing type, or the form type key, gives form-encoded content. The JSON and XML
            // types parse and render the body's structure, two more keys map to fixed media types,
            // and any other value is used as the media type itself.
            if (string.IsNullOrEmpty(type) || type == SeldevelLocalization.d1hAe)
            {
                return BodyAsFormContent(body);
            }
            if (type == SeldevelLocalization.fpL0)
                return BodyAsJson(body);
            if (type == SeldevelLocalization.d1hAz)
                return BodyAsXML(body);
            if (type == SeldevelLocalization.rbat)
                return BodyAsStringType(body, SeldevelLocalization.aanm);
            if (type == SeldevelLocalization.cfxs)
                return BodyAsStringType(body, SeldevelLocalization.des);
            // For example, RestDataType "text/csv" sends the rendered body with that content type.
            return BodyAsStringType(body, type);
        }

        private StringContent BodyAsJson(string body)
        {
            // JObject.Parse requires a JSON object at the root; an array or malformed text throws
            // JsonReaderException, which propagates to the caller of GetBody.
            var data = Newtonsoft.Json.Linq.JObject.Parse(body);
            RenderJsonAsTemplates(data);
            return new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(data), Encoding.UTF8, SeldevelLocalization.t9gKn);
        }

        private StringContent BodyAsXML(string body)
        {
            // DTDs are ignored and no resolver is set on either the reader or the document, so
            // external entities and schemas are not fetched.
            var readerSettings = new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Ignore, XmlResolver = null };
            var document = new System.Xml.XmlDocument { XmlResolver = null };
            document.Load(System.Xml.XmlReader.Create(new MemoryStream(UTF8Encoding.UTF8.GetBytes(body)), readerSettings));
            System.Xml.XPath.XPathNavigator navigator = document.CreateNavigator();

            //render templates for all element values
            foreach (System.Xml.XPath.XPathNavigator node in navigator.Select(SeldevelLocalization.PfjE1))
            {
                // Each node selected by the localized XPath whose value holds the template marker
                // has its value replaced by the rendered text.
                if (node.Value?.Contains(SeldevelLocalization.lnV) ?? false)
                {
                    node.SetValue(RenderTemplate(node.Value));
                }
            }

            //render templates for all attribute values
            foreach (System.Xml.XPath.XPathNavigator node in navigator.Select(SeldevelLocalization.PfjiI))
            {
                if (node.HasAttributes)
                {
                    // Clones the navigator so that moving through the attributes does not disturb
                    // the outer iteration; HasAttributes ensures MoveToFirstAttribute has
                    // succeeded before the do-while body runs.
                    System.Xml.XPath.XPathNavigator leadNav = node.Clone();
                    bool notOnlyAttribute = leadNav.MoveToFirstAttribute();
                    do
                    {
                        if (leadNav.Value?.Contains(SeldevelLocalization.lnV) ?? false)
                        {
                            leadNav.SetValue(RenderTemplate(leadNav.Value));
                        }
                    } while (notOnlyAttribute = leadNav.MoveToNextAttribute());
                }
            }
            // Serializes the whole document from its root navigator after rendering.
            return new StringContent(navigator.OuterXml, Encoding.UTF8, SeldevelLocalization.zEph);
        }

        private StringContent BodyAsStringType(string body, string type)
        {
            // A body without the template marker is sent as written.
            if (body.Contains(SeldevelLocalization.lnV))
            {
                body = RenderTemplate(body);
            }
            return new StringContent(body, Encoding.UTF8, type);
        }

        /// <summary>
        /// Worker loop for one PerformStart. It waits for a signal and exits once cancelled;
        /// otherwise it sends the head of the queue and removes it only after the send finishes.
        /// </summary>
        private void RestCallServicer()
        {
            var token = _cancelToken.Token;
            while (true)
            {
                var r = _waitEvent.WaitOne();
                // Checked after every wake-up, which is why PerformStop sets both events: the
                // retry wait ends, the loop comes back here through _waitEvent, and the thread
                // exits.
                if (token.IsCancellationRequested)
                    return; //fall out of function, killing the thread

                RestRequestIem restRequestItem;
                //checks for an item without removing it from queue
                if (!_restRequestQueue.TryPeek(out restRequestItem))
                {
                    // The queue is drained, so the worker goes back to blocking until
                    // PerformAction signals again.
                    _waitEvent.Reset();
                    //NOTE: an unrelated item could be inserted/removed here, but it would just cause an extra call
                }
                else
                {
                    try
                    {
                        // Blocks this worker thread on the async send; the peeked item stays at
                        // the head of the queue until the send returns, which keeps requests in
                        // order.
                        this.PerformRestRequest(restRequestItem).Wait();
                        //only remove an item from the queue on successful call
                        _restRequestQueue.TryDequeue(out restRequestItem);
                    }
                    catch (Exception)
                    {
                        // On failure the item stays at the head and is retried after RetrySeconds,
                        // or sooner if PerformStop sets the retry event; later items wait behind
                        // it.
                        _retryEvent.WaitOne(TimeSpan.FromSeconds(RetrySeconds));
                        //NOTE: we don't remove the item from the queue here, so the next call will retry it
                    }
                }
            }
        }
        #endregion

        public override void PerformAction(XmlFileLoader state, bool didChange, ITraceEventArgs traceEventArgs)
        {
            // The result description is set before any early return, so skipped triggers report
            // the same text.
            LastPerformResultDescription = SeldevelLocalization.asSBO;

            // With duplicates discarded, a non-empty queue means an earlier request is still
            // pending or failing, so this trigger is dropped without being counted.
            if (DiscardDuplicateFailures && !_restRequestQueue.IsEmpty)
            {
                return;
            }

            // See an alert is met its condition in the given frequency after last condition met
            if (MaxRequestFrequency > 0)
            {
                // Both times are converted to UTC before the compare. For example, with
                // MaxRequestFrequency 30 and a last send at t=0, a trace at t=20 gives 0+30 > 20,
                // so the trigger is skipped and counted; a trace at t=31 goes through.
                if (LastRequestDateTime.ToUniversalTime().Add(TimeSpan.FromSeconds(MaxRequestFrequency)) > traceEventArgs.TraceDate.ToUniversalTime())
                {
                    ConditionFailedCount++;
                    return;
                }
            }

            //the data template values must be rendered during this call, 
            //so that it uses the current context - not that of the background worker
            var restRequestItem = CreateRestRequestItem();
            // Reset after CreateRestRequestItem has read the count; the request is then queued and
            // the worker is woken.
            ConditionFailedCount = 0;
            _restRequestQueue.Enqueue(restRequestItem);
            // Setting the manual-reset event wakes the worker, which keeps sending until it finds
            // the queue empty.
            _waitEvent.Set();
        }

        protected override void PerformStart()
        {
            // The rest service is thread-safe, so we do not have to take a lock at this level
            _restRequestQueue = new ConcurrentQueue<RestRequestIem>();
            // A new token source for each start keeps a stopped worker cancelled while the new one
            // runs; LongRunning tells the scheduler to give the blocking loop its own thread
            // rather than a pool thread.
            _cancelToken = new CancellationTokenSource();
            Task.Factory.StartNew(this.RestCallServicer, TaskCreationOptions.LongRunning);
        }

        protected override void PerformStop()
        {
            // Cancels first and then sets both events, so the worker wakes from either wait, sees
            // the cancellation and returns; requests still in the queue are left unsent.
            _cancelToken.Cancel();
            _waitEvent.Set();
            _retryEvent.Set();
        }
    }
}
