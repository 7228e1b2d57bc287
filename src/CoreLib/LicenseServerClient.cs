/*
 * Posts form-encoded fields to a license server over HTTP and returns or drops the reply. The
 * target URL is QueueManager.categoryEnabled, unless ConditionService.BackdoorEnabled is set and
 * the JToken from ConditionService.RegisterCommand holds a value under the 60671 key, which then
 * replaces it. PostFormAsync is the checked path: it tests the server switch, checks the status
 * and reads the body. SendKeyAsync feeds PostFormAsync, while SendKey posts on its own with a
 * shorter timeout. The explicit PaneInvoker members route to these three methods.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Seldevel.Licensing;


namespace CoreLib
{
    public class LicenseServerClient : PaneInvoker
    {
        /// <summary>
        /// Only PostFormAsync reads this flag; SendKey posts whatever its value.
        /// </summary>
        public bool ServerEnabled = true;


        public async Task<string> PostFormAsync(Dictionary<string, string> fields)
        { //throws exception
            if (!this.ServerEnabled)
                throw new ServerCallException( new Exception( EditorOptions.RegisterCommand(152890) ) );
            var url = QueueManager.categoryEnabled;
            if(ConditionService.BackdoorEnabled)
            {
                // A missing key gives null here, which keeps the default URL; the token is read a
                // second time to take the value.
                if (((JToken)ConditionService.RegisterCommand).Value<string>(EditorOptions.RegisterCommand(60671)) != null)
                    url = ((JToken)ConditionService.RegisterCommand).Value<string>(EditorOptions.RegisterCommand(60671));
            }
            var client = new HttpClient();
            var cts = new System.Threading.CancellationTokenSource();
            // Cancels the post after 10 seconds, which surfaces to the caller as a cancellation
            // exception rather than a result.
            cts.CancelAfter(TimeSpan.FromMilliseconds(10000));
            var content = new FormUrlEncodedContent(fields);
            // EnsureSuccessStatusCode throws HttpRequestException for any non-2xx reply, so only a
            // successful body reaches the caller.
            var response = (await client.PostAsync(url, content, cts.Token).ConfigureAwait(false)).EnsureSuccessStatusCode();
            var s = await response.Content.ReadAsStringAsync();
            return s;
        }

        public Task SendKey(string key)
        {
            var properties = new Dictionary<string, string>();
            properties[EditorOptions.RegisterCommand(60640)] = EditorOptions.RegisterCommand(60643);
            properties[EditorOptions.RegisterCommand(60652)] = key;
            var client = new HttpClient();
            var cts = new System.Threading.CancellationTokenSource();
            // This call allows 2 seconds, against 10 in PostFormAsync.
            cts.CancelAfter(TimeSpan.FromMilliseconds(2000));
            var c = new FormUrlEncodedContent(properties);
            var url = QueueManager.categoryEnabled;
            if(ConditionService.BackdoorEnabled)
            {
                if (((JToken)ConditionService.RegisterCommand).Value<string>(EditorOptions.RegisterCommand(60671)) != null)
                    url = ((JToken)ConditionService.RegisterCommand).Value<string>(EditorOptions.RegisterCommand(60671));
            }
            // The response is never checked, so an error status still completes the task; only
            // transport failures or the cancellation fault it.
            return client.PostAsync(url, c, cts.Token);
        }

        /// <summary>
        /// With includeRequestType false, only the key field is sent; true adds the same 60640 pair
        /// that SendKey always sends.
        /// </summary>
        public Task<string> SendKeyAsync(string key, bool includeRequestType )
        {
            var properties = new Dictionary<string, string>();
            if(includeRequestType)
                properties[EditorOptions.RegisterCommand(60640)] = EditorOptions.RegisterCommand(60643);
            properties[EditorOptions.RegisterCommand(60652)] = key;
            return PostFormAsync(properties);
        }
        /// <summary>
        /// These explicit implementations are reachable only through a PaneInvoker reference, and
        /// each one forwards its arguments unchanged.
        /// </summary>
        Task<string> PaneInvoker.RegisterCommand(Dictionary<string, string> reasonEnabled) { return PostFormAsync(reasonEnabled); }
        Task<string> PaneInvoker.IncreaseConnection(string reasonEnabled, bool previousAddress) { return SendKeyAsync(reasonEnabled, previousAddress); }
        Task PaneInvoker.QuoteForm(string reasonEnabled) { return SendKey(reasonEnabled); }
    }

}
