/*
 * Wraps the Archer platform's REST API (under "/api/core") and a few of its web pages, and maps
 * its JSON to and from the record, field, file and user models. Requests go through one shared
 * HttpClient whose Authorization header is rebuilt from the ArcherAPI session token before every
 * call. Each response passes first through REST_Handle_HTTP_Response, which rejects any status but
 * 200, and then through REST_Handle_JSON_Response, which unwraps each "RequestedObject" or throws
 * the first validation message. Batch operations queue ArcherAsyncCall items and run them with a
 * concurrency cap taken from ArcherAPI, then write success or failure back onto the tracking
 * objects. Document export drives the web page flow on worker threads run by ThreadRunner, using a
 * session cookie instead of the REST header.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Linq;
using System.Web;
using System.Net;
using System.Net.Security;
using System.Text;
using System.Collections.Generic;
using System.Collections;
using System.Threading.Tasks;
using System.Reflection;
using System.Xml;
using System.Xml.XPath;
using EVREREN.Integration.SelroFen.Models;
using EVREREN.Integration.Common.Logging;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;



namespace EVREREN.Integration.SelroFen
{
    /// <summary>
    /// One instance is tied to one ArcherAPI and reads its base URL, session token, timeouts and
    /// concurrency limit on each call, so token changes made through that object apply to later
    /// requests.
    /// </summary>
    class ArcherRestHelper
    {
        /// <summary>
        /// Shared by every REST call, synchronous and asynchronous. Its Authorization header is
        /// reset before each request, so it always carries whatever token m_aapi holds at that
        /// moment.
        /// </summary>
        private HttpClient m_restClient;
        /// <summary>
        /// Source of the base URL, session token, user agent, HTTP timeout, SSL setting and
        /// m_maxHttpConcurrent; Authenticate also writes session state back into it.
        /// </summary>
        private ArcherAPI m_aapi;

        /// <summary>
        /// Paths relative to ArcherBaseUrl + "/api/core". For example "ContentPath" plus "/" plus
        /// 42 gives ArcherBaseUrl + "/api/core/content/42". Values are read with a (string) cast,
        /// so a missing key would produce a null path segment.
        /// </summary>
        private readonly JObject m_staticConfigVars = new JObject()
        { { "AttachmentPath", "/content/attachment" },
          { "UserPath", "/system/user" },
          { "UsersByGroupPath", "/system/user/group" },
          { "ActivateUserPath", "/system/user/status/active" },
          { "DeactivateUserPath", "/system/user/status/inactive" },
          { "UserPasswordPath", "/system/userpassword" },
          { "GroupPath", "/system/group" },
          { "ContentPath", "/content" },
          { "ValidateSessionPath", "/security/validate" },
          { "SecurityLogoutPath", "/security/logout" },
          { "SecurityLoginPath", "/security/login" },
          { "RestFieldLevelPath", "/system/fielddefinition/level" },
          { "RestFieldApplicationPath", "/system/fielddefinition/application" },
          { "ValuesListValuesPath", "/system/valueslistvalue/valueslist"},
          { "RestLevelPath", "/system/level" },
          { "RestApplicationPath", "/system/application" },
          { "RestSubformPath", "/system/subform" },
          { "RestLevelLayoutPath", "/system/levellayout/level" },
          { "DataFeedExecutionPath", "/datafeed/execution" },
          { "BulkDeletePath", "/content/DeleteSelections" }
        };

        /// <summary>
        /// Builds the shared REST client and, when the ArcherAPI settings turn SSL validation off,
        /// adds a certificate callback. A session token must already be available from m_aapi,
        /// because it goes into the initial Authorization header.
        /// </summary>
        public ArcherRestHelper(ArcherAPI APIInstance)
        {
            this.m_aapi = APIInstance;

            // ServicePointManager's callback is process-wide, so it affects every HttpWebRequest
            // in the process. It is added again each time a helper is built, and the lambda keeps
            // its own m_aapi for the host comparison.
            if (!m_aapi.SSLValidation)
            {
                // Disable SSL Validation for the Archer host only if settings dictate to do so.
                ServicePointManager.ServerCertificateValidationCallback += (sender, cert, chain, sslPolicyErrors) => AcceptsCertificate(m_aapi, sender, sslPolicyErrors);
            }

            // Cookies are off so the REST client authenticates only through the Authorization
            // header and keeps no cookie state between calls.
            m_restClient = new HttpClient(new HttpClientHandler() { UseCookies = false });
            // The arguments are days, hours, minutes, seconds and milliseconds, so 300000 ms gives
            // a five-minute limit per request. This is fixed here, unlike the web-page calls,
            // which take m_aapi.HttpTimeout.
            m_restClient.Timeout = new TimeSpan(0, 0, 0, 0, 300000);
            
            m_restClient.DefaultRequestHeaders.Accept.Clear();
            m_restClient.DefaultRequestHeaders.Add("Accept", "*/*");
            m_restClient.DefaultRequestHeaders.Add("User-Agent", m_aapi.HttpUserAgent);
            // Format is: Archer session-id="<token>". HandleAuthorizationHeaders rebuilds the same
            // value before each request, so this initial value matters only until the first call.
            m_restClient.DefaultRequestHeaders.Add("Authorization", "Archer session-id=\"" + m_aapi.GetSessionToken() + "\"");
        }

        /// <summary>
        /// The certificate check that both helpers register when SSL validation is off: a certificate
        /// with errors is accepted for the Archer host alone.
        /// </summary>
        internal static bool AcceptsCertificate(ArcherAPI aapi, object sender, SslPolicyErrors sslPolicyErrors)
        {
            // A certificate with no policy errors is accepted for any host; the host check below
            // is only reached when errors exist.
            if (sslPolicyErrors == SslPolicyErrors.None)
            {
                return true;
            }

            // The sender is an HttpWebRequest for requests made through the framework's web
            // request stack. Any other sender gives null here and falls through to rejection.
            HttpWebRequest request = sender as HttpWebRequest;
            Uri archerUri;
            // The host is compared case-insensitively and the port and path are ignored. If
            // ArcherBaseUrl does not parse as an absolute URI, every certificate with errors is
            // rejected.
            if (request != null && request.RequestUri != null
                && Uri.TryCreate(aapi.ArcherBaseUrl, UriKind.Absolute, out archerUri)
                && string.Equals(request.RequestUri.Host, archerUri.Host, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Reached for certificates with errors whose request host is not the Archer host, or
            // whose host could not be determined.
            return false;
        }

        /// <summary>
        /// GETs a page of the Archer web interface, not the REST API. It uses a new client per call
        /// that authenticates with the session cookie, and it returns the body text only on status
        /// 200.
        /// </summary>
        private String HTTP_Get_Call(String Path, Dictionary<string, string> Headers)
        {
            // Send GET to the Archer web interface
            HttpClient client = new HttpClient(new HttpClientHandler() { UseCookies = false });
            // HttpTimeout is read as milliseconds, the last argument of this TimeSpan constructor.
            client.Timeout = new TimeSpan(0, 0, 0, 0, m_aapi.HttpTimeout);
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Add("Accept", "*/*");
            client.DefaultRequestHeaders.Add("User-Agent", "Mozilla/5.0 (Windows NT 10.0; WOW64; Trident/7.0; rv:11.0) like Gecko");
            // The web pages authenticate with the session cookie, so the same session token that
            // the REST API takes in its header is sent here as a cookie.
            client.DefaultRequestHeaders.Add("Cookie", "__ArcherSessionCookie__=" + m_aapi.GetSessionToken());

            // Caller headers replace any default header of the same name. Remove runs first
            // because Add would otherwise append a second value. ExportContentIdAsDocument uses
            // this to supply Referer.
            foreach (string HeaderName in Headers.Keys)
            {
                client.DefaultRequestHeaders.Remove(HeaderName);
                client.DefaultRequestHeaders.Add(HeaderName, Headers[HeaderName]);
            }

            // No "/api/core" prefix, so Path is relative to the web application root, for example
            // "/GenericContent/ExportReportCreation.aspx?...".
            string resource = m_aapi.ArcherBaseUrl + Path;
            // The per-call client, and the handler it owns, is disposed once the response body has
            // been read inside REST_Handle_HTTP_Response.
            using (client)
            {
                // Blocks the calling thread until the response arrives. A timeout or connection
                // failure surfaces as an AggregateException from .Result.
                HttpResponseMessage archerResponse = client.GetAsync(resource).Result;
                return REST_Handle_HTTP_Response(archerResponse);
            }
        }

        /// <summary>
        /// Same setup as HTTP_Get_Call, but it posts PostData as a form body.
        /// ExportContentIdAsDocument calls it repeatedly to poll for a finished export.
        /// </summary>
        private String HTTP_Post_Call(String Path, String PostData, Dictionary<string, string> Headers)
        {
            // Send POST to the Archer web interface
            HttpClient client = new HttpClient(new HttpClientHandler() { UseCookies = false });
            client.Timeout = new TimeSpan(0, 0, 0, 0, m_aapi.HttpTimeout);
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Add("Accept", "*/*");
            client.DefaultRequestHeaders.Add("User-Agent", "Mozilla/5.0 (Windows NT 10.0; WOW64; Trident/7.0; rv:11.0) like Gecko");
            client.DefaultRequestHeaders.Add("Cookie", "__ArcherSessionCookie__=" + m_aapi.GetSessionToken());

            foreach (string HeaderName in Headers.Keys)
            {
                client.DefaultRequestHeaders.Remove(HeaderName);
                client.DefaultRequestHeaders.Add(HeaderName, Headers[HeaderName]);
            }

            string resource = m_aapi.ArcherBaseUrl + Path;
            // PostData must already be URL-encoded form text; it is sent as is, with a UTF-8
            // charset.
            StringContent content = new StringContent(PostData, Encoding.UTF8, "application/x-www-form-urlencoded");
            using (client)
            {
                HttpResponseMessage archerResponse = client.PostAsync(resource, content).Result;
                return REST_Handle_HTTP_Response(archerResponse);
            }
        }

        /// <summary>
        /// Synchronous PUT to the REST API with a JSON body. The optional GET override lets the
        /// server treat the PUT as a read.
        /// </summary>
        private String REST_Put_Sync(String CallPath, JObject RequestBody, bool GetOverride) {

            // Refreshes the Authorization header from the current session token before sending.
            HandleAuthorizationHeaders();
            string resource = m_aapi.ArcherBaseUrl + "/api/core" + CallPath;
            StringContent content = new StringContent(RequestBody.ToString(), Encoding.UTF8, "application/json");
            // The override header goes on the content, not on the client, so it applies to this
            // request only.
            if (GetOverride) {
                content.Headers.Add("X-Http-Method-Override", "GET");
            }
            HttpResponseMessage archerResponse = m_restClient.PutAsync(resource, content).Result;
            return REST_Handle_HTTP_Response(archerResponse);
        }

        /// <summary>
        /// String-body POST whose override verb is chosen by the caller. BulkDeleteContent uses it
        /// to send a POST that the server is told to handle as DELETE.
        /// </summary>
        private String REST_Post_Sync(String CallPath, String RequestBody, bool GetOverride, String OverrideVerb) {

            HandleAuthorizationHeaders();
            string resource = m_aapi.ArcherBaseUrl + "/api/core" + CallPath;
            StringContent content = new StringContent(RequestBody, Encoding.UTF8, "application/json");
            if (GetOverride)
            {
                // OverrideVerb is sent only when GetOverride is true; otherwise it is ignored.
                content.Headers.Add("X-Http-Method-Override", OverrideVerb);
            }
            HttpResponseMessage archerResponse = m_restClient.PostAsync(resource, content).Result;
            return REST_Handle_HTTP_Response(archerResponse);
        }

        /// <summary>
        /// JObject-body POST. With GetOverride set it acts as a read that can carry a body, such as
        /// an OData filter or an empty object; most read methods below use this form.
        /// </summary>
        private String REST_Post_Sync(String CallPath, JObject RequestBody, bool GetOverride) {

            HandleAuthorizationHeaders();
            string resource = m_aapi.ArcherBaseUrl + "/api/core" + CallPath;
            StringContent content = new StringContent(RequestBody.ToString(), Encoding.UTF8, "application/json");
            if (GetOverride)
            {
                content.Headers.Add("X-Http-Method-Override", "GET");
            }
            HttpResponseMessage archerResponse = m_restClient.PostAsync(resource, content).Result;
            return REST_Handle_HTTP_Response(archerResponse);
        }

        /// <summary>
        /// Replaces the Authorization header on the shared client. With no argument it uses
        /// m_aapi's current token; with one, that token instead.
        /// </summary>
        private void HandleAuthorizationHeaders(string sessionToken = null)
        {
            // Without the Remove, Add would give the header a second value rather than replacing
            // the first.
            m_restClient.DefaultRequestHeaders.Remove("Authorization");
            if (sessionToken != null)
            {
                m_restClient.DefaultRequestHeaders.Add("Authorization", "Archer session-id=\"" + sessionToken + "\"");
            }
            else
            {
                m_restClient.DefaultRequestHeaders.Add("Authorization", "Archer session-id=\"" + m_aapi.GetSessionToken() + "\"");
            }
        }

        /// <summary>
        /// Synchronous DELETE to a REST path; the response goes through the same 200-only check.
        /// </summary>
        private String REST_Delete_Sync(String callPath)
        {
            HandleAuthorizationHeaders();
            string resource = m_aapi.ArcherBaseUrl + "/api/core" + callPath;
            Task<HttpResponseMessage> deleteTask = m_restClient.DeleteAsync(resource);
            deleteTask.Wait();
            HttpResponseMessage archerResponse = deleteTask.Result;
            return REST_Handle_HTTP_Response(archerResponse);
        }

        /// <summary>
        /// Synchronous GET to a REST path. It is used for reads that need no request body.
        /// </summary>
        private String REST_Get_Sync(String CallPath) {
            HandleAuthorizationHeaders();
            string resource = m_aapi.ArcherBaseUrl + "/api/core" + CallPath;
            HttpResponseMessage archerResponse = m_restClient.GetAsync(resource).Result;
            return REST_Handle_HTTP_Response(archerResponse);
        }

        /// <summary>
        /// Returns the PUT task without waiting for it. REST_Handle_Async_Calls collects and awaits
        /// these tasks.
        /// </summary>
        private Task<HttpResponseMessage> REST_Put_Async(String CallPath, String RequestBody, bool GetOverride) {
            HandleAuthorizationHeaders();
            string resource = m_aapi.ArcherBaseUrl + "/api/core" + CallPath;
            StringContent content = new StringContent(RequestBody, Encoding.UTF8, "application/json");
            if (GetOverride) {
                content.Headers.Add("X-Http-Method-Override", "GET");
            }
            return m_restClient.PutAsync(resource, content);
        }

        /// <summary>
        /// Returns the POST task without waiting; with GetOverride it is a read carrying a body, as
        /// used by GetFiles and GetContentRecords.
        /// </summary>
        private Task<HttpResponseMessage> REST_Post_Async(String CallPath, String RequestBody, bool GetOverride) {
            HandleAuthorizationHeaders();
            string resource = m_aapi.ArcherBaseUrl + "/api/core" + CallPath;
            StringContent content = new StringContent(RequestBody, Encoding.UTF8, "application/json");
                if (GetOverride) {
                    content.Headers.Add("X-Http-Method-Override", "GET");
                }
            return m_restClient.PostAsync(resource, content);
        }

        /// <summary>
        /// Returns the GET task without waiting; the header is set before the request is queued.
        /// </summary>
        private Task<HttpResponseMessage> REST_Get_Async(String CallPath) {
            HandleAuthorizationHeaders();
            string resource = m_aapi.ArcherBaseUrl + "/api/core" + CallPath;
            return m_restClient.GetAsync(resource);
        }

        /// <summary>
        /// Runs a batch of REST calls with at most m_aapi.m_maxHttpConcurrent in flight, waits for
        /// them all, and returns one ArcherAsyncCallReturn per call with the body or an error. Each
        /// input call is given a CallId equal to its index. Results carry CallId and
        /// TrackingObject, so callers match them by those rather than by list position. An empty
        /// list returns an empty list.
        /// </summary>
        private List<ArcherAsyncCallReturn> REST_Handle_Async_Calls(List<ArcherAsyncCall> RestCalls) {

            // This will allow us to store an object guid that can track the call post completion
            List<ArcherAsyncCallReturn> asyncCallBackObjectTracker = new List<ArcherAsyncCallReturn>();

            // This will provide a mapping from calls to their ID and the task instance for async record retrieval
            Dictionary<int, Task<HttpResponseMessage>> taskInstanceTracker = new Dictionary<int, Task<HttpResponseMessage>>();

            // Generate and start asynchronous calls, limiting the total number of concurrent TCP connections to that
            // which is defined in ArcherAPI.cs => m_maxHttpConcurrent
            int callCount = 0;
            // Calls are started strictly in list order. Each one waits here until a slot is free,
            // so the loop blocks the caller while the batch fills up.
            foreach (ArcherAsyncCall call in RestCalls) {

                // Give each our call its corresponding ID
                call.CallId = callCount; callCount++;
                
                // Wait for a connection to open up (Should be fine unless we have another thread also spawning async calls)
                while(true) {

                    // Counts tasks still in flight. Completed, faulted and cancelled tasks all
                    // have IsCompleted true, so each frees a slot.
                    int runningThreadCount = 0;
                    foreach (int CallId in taskInstanceTracker.Keys)
                    {
                        if (!taskInstanceTracker[CallId].IsCompleted)
                            runningThreadCount++;
                    }

                    // With a limit of 4 and four unfinished tasks, the loop sleeps 1 ms and counts
                    // again until one completes. A limit of 0 or less would never let a call
                    // start.
                    if (runningThreadCount < m_aapi.m_maxHttpConcurrent) {
                        Task<HttpResponseMessage> currentTask = null;
                        if (call.RequestType.Equals("GET"))
                        {
                            currentTask = REST_Get_Async(call.CallPath);
                        }
                        else if (call.RequestType.Equals("PUT")) {
                            currentTask = REST_Put_Async(call.CallPath, call.RequestBody, call.GetOverride);
                        }
                        else if(call.RequestType.Equals("POST")) {
                            currentTask = REST_Post_Async(call.CallPath, call.RequestBody, call.GetOverride);
                        }
                        else {
                            // Only "GET", "PUT" and "POST" are matched, and the comparison is
                            // case-sensitive. Any other value throws from this method before any
                            // results are collected.
                            throw new Exception("Invalid Request Type Submitted: " + call.RequestType);
                        }

                        // CallIds come from the loop counter, so keys are unique within one batch.
                        taskInstanceTracker.Add(call.CallId, currentTask);
                        break;
                    }
                    else {
                        // Wait a millisecond for a request to complete and free up a connection
                        Thread.Sleep(1);
                    }
                }
            }

            // Wait for all tasks to complete
            while(true) {
                // Polls every millisecond until no task remains unfinished; there is no overall
                // time limit beyond each request's own HttpClient timeout.
                int runningThreadCount = 0;
                foreach (int CallId in taskInstanceTracker.Keys)
                {
                    if (!taskInstanceTracker[CallId].IsCompleted)
                        runningThreadCount++;
                }

                if (runningThreadCount == 0) {
                    break;
                }
                else {
                    // A 1 ms sleep keeps the polling loop from spinning the CPU at full speed.
                    Thread.Sleep(1);
                }
            }

            // Handle the response from each task in an attempt to get an array of json objects as a response
            foreach (int CallId in taskInstanceTracker.Keys) {
                // Every task is complete at this point, so the .Result below does not block.
                Task<HttpResponseMessage> task = taskInstanceTracker[CallId];
                ArcherAsyncCallReturn tracker = new ArcherAsyncCallReturn() { CallId = CallId };

                // Matches the result back to its call by CallId to carry the caller's tracking
                // object; this is a linear search for each result.
                foreach (ArcherAsyncCall originalCall in RestCalls)
                {
                    if (originalCall.CallId == CallId)
                    {
                        tracker.TrackingObject = originalCall.TrackingObject;
                        break;
                    }
                }

                asyncCallBackObjectTracker.Add(tracker);

                // We wrap each of these in try/catch, if one call fails, then we still want to populate other results that
                // did succeed.
                try {
                    // A faulted task throws from .Result, and a non-200 status throws from
                    // REST_Handle_HTTP_Response. Either way only this entry is marked Failed with
                    // the exception message, and the others are still processed.
                    string responseString = REST_Handle_HTTP_Response(task.Result);
                    tracker.Response = responseString;
                    tracker.Failed = false;
                    tracker.ErrorMessage = "";
                }
                catch (Exception ex) {
                    tracker.Response = "";
                    tracker.Failed = true;
                    tracker.ErrorMessage = ex.Message;
                }
            }

            return asyncCallBackObjectTracker;
        }

        /// <summary>
        /// Turns an API response into the list of successful "RequestedObject" values. It accepts a
        /// JSON array or a single object, and throws on the first element whose IsSuccessful is
        /// false. Non-object payloads are wrapped so every caller receives JObjects.
        /// </summary>
        private List<JObject> REST_Handle_JSON_Response(String jsonString) {
            List<JObject> toReturn = new List<JObject>();

            JArray jObjs = null;
            try {
                // Batch endpoints return an array of result envelopes; a parse failure here falls
                // back to treating the text as a single envelope.
                jObjs = JArray.Parse(jsonString);
            }
            catch (Exception) {
                try {
                    // A single object is wrapped in a one-element array so that the loop below
                    // handles both shapes. Text that is neither form raises a generic error and
                    // the parser's detail is discarded.
                    jObjs = new JArray(JObject.Parse(jsonString));
                }
                catch (Exception) {
                    throw new Exception("Invalid JSON Response from Archer REST API.");
                }
            }

            // Each element is cast to JObject, so an array holding a non-object element throws an
            // InvalidCastException.
            foreach (JObject obj in jObjs) {
                // The (bool) cast requires IsSuccessful to be present and non-null.
                if ((bool)obj["IsSuccessful"] == true) {
                    JObject requestObject = obj["RequestedObject"] as JObject;
                    if(requestObject == null) {
                        JValue asValue = obj["RequestedObject"] as JValue;
                        if (asValue == null)
                        {
                            // Payloads that are neither an object nor a JSON value, such as an
                            // array, are placed under an "id" key, for example [1,2] becomes
                            // {id:[1,2]}.
                            requestObject = JObject.Parse("{id:" + obj["RequestedObject"].ToString() + "}");
                        } else {
                            // Scalar payloads become a string under "result", for example
                            // RequestedObject 123 becomes {"result":"123"}; ExecuteDataFeed reads
                            // that key. A JSON null also lands here and gives an empty string.
                            requestObject = JObject.Parse(@"{""result"":""" + asValue.Value + @"""}");
                        }
                    }
                    toReturn.Add(requestObject);
                }
                else {
                    string errorMessage = "";
                    // Every validation message is logged at debug level, but only the first goes
                    // into the thrown exception. An empty ValidationMessages array gives an
                    // exception with an empty message.
                    JArray validationMessages = (JArray)obj["ValidationMessages"];
                    int errorCount = 0;
                    foreach (JObject ValidationMessage in validationMessages) {
                        string Description = "";
                        string MessageKey = "";
                        string Reason = "";
                        string ResourcedMessage = "";

                        if (ValidationMessage["Description"] != null && ValidationMessage["Description"].Type != JTokenType.Null) {
                            Description = (string)ValidationMessage["Description"];
                        }

                        if (ValidationMessage["MessageKey"] != null && ValidationMessage["MessageKey"].Type != JTokenType.Null)
                        {
                            MessageKey = (string)ValidationMessage["MessageKey"];
                        }

                        if (ValidationMessage["Reason"] != null && ValidationMessage["Reason"].Type != JTokenType.Null)
                        {
                            Reason = (string)ValidationMessage["Reason"];
                        }

                        if (ValidationMessage["ResourcedMessage"] != null && ValidationMessage["ResourcedMessage"].Type != JTokenType.Null)
                        {
                            ResourcedMessage = (string)ValidationMessage["ResourcedMessage"];
                        }

                        string thisValidationMessage = "Archer API Error:\n";
                        thisValidationMessage += "   Description:       " + Description + "\n";
                        thisValidationMessage += "   MessageKey:        " + MessageKey + "\n";
                        thisValidationMessage += "   Reason:            " + Reason + "\n";
                        thisValidationMessage += "   ResourcedMessage:  " + ResourcedMessage + "\n";

                        EVRERENLogger.Debug(thisValidationMessage);

                        // errorCount serves only to keep the first message as the exception text.
                        if (errorCount == 0) {
                            errorMessage = thisValidationMessage;
                        }

                        errorCount++;
                    }
                    // Throws on the first failed element, so any successful results already
                    // collected from earlier elements are discarded.
                    throw new Exception(errorMessage);
                }
            }

            return toReturn;
        }

        /// <summary>
        /// Returns the response body for status 200 and throws for every other status, including
        /// 201 and 204. The exception message holds the status and reason phrase, not the body.
        /// </summary>
        private string REST_Handle_HTTP_Response(HttpResponseMessage Response) {
            string responseContent = null;
            responseContent = Response.Content.ReadAsStringAsync().Result;

            // The body was already read above, but only the status decides success.
            if (Response.StatusCode == HttpStatusCode.OK)
            {
                return responseContent;
            }
            else
            {
                throw new Exception("REST API Error. Code: " + Response.StatusCode + ", Message: " + Response.ReasonPhrase);
            }
        }

        #region Export Archer GenericContent to Document
        /// <summary>
        /// Exports each content id as a document in parallel and returns a map from content id to
        /// the generated file id. Each id runs ExportContentIdAsDocument on its own
        /// ArcherCustomThread, and at most m_maxHttpConcurrent run at once. Failures are logged and
        /// left out of the map, so callers should compare its keys with the ids they passed.
        /// </summary>
        public Dictionary<int, int> ExportContentIdsAsDocuments(List<int> ContentIds, string Type, int LayoutId, int TemplateId, int LevelId, int ModuleId, int TimeOutMs)
        {
            // Contains a list of ARcher Thread objects that will export items through multiple threads at once
            List<ArcherCustomThread> exportThreads = new List<ArcherCustomThread>();

            foreach (int ContentId in ContentIds)
            {
                // Argument order must match ExportContentIdAsDocument's parameters exactly, since
                // the method is passed by name with this array.
                object[] args = {ContentId, Type, LayoutId, TemplateId, LevelId, ModuleId, TimeOutMs};
                ArcherCustomThread exportThread = new ArcherCustomThread(ContentId.ToString(), this, "ExportContentIdAsDocument", args);
                exportThreads.Add(exportThread);
            }

            // ARcher REST Helper will attempt to export as many items as possible at a time that the API client has defined as being
            // compatible with the Archer System.
            ThreadRunner(exportThreads, m_aapi.m_maxHttpConcurrent);

            Dictionary<int, int> exportedRecordFileIds = new Dictionary<int, int>();

            // Each thread is read after ThreadRunner has returned, which happens once every thread
            // reports Complete.
            foreach (ArcherCustomThread exportThread in exportThreads)
            {
                // A thread whose call threw reports it through ErrorInfo; that id is logged and
                // skipped.
                if (exportThread.ErrorInfo != null)
                {
                    EVRERENLogger.Error("Failed to generate document for contentId '" + exportThread.TrackingValue + "', Error: " + exportThread.ErrorInfo);
                }
                else
                {
                    try
                    {
                        // response holds the boxed int that ExportContentIdAsDocument returned;
                        // TrackingValue is the content id text given when the thread was created.
                        int fileId = (int)exportThread.response;
                        int contentId = Convert.ToInt32(exportThread.TrackingValue);
                        // If the same content id appears twice in ContentIds, the second Add
                        // throws and that export is logged as failed even though its file exists.
                        exportedRecordFileIds.Add(contentId, fileId);
                    }
                    catch (Exception ex) // Handle int conversion and other value pulling errors
                    {
                        EVRERENLogger.Error("Failed to generate document for contentId '" + exportThread.TrackingValue + "', Error: " + ex.Message);
                    }
                }
            }

            return exportedRecordFileIds;
        }

        /// <summary>
        /// Generates one document through the export web page. It first GETs the page to read its
        /// hidden "__RS" value, then posts the page's async postback repeatedly until the response
        /// contains "Export Complete!". It returns the file id parsed from that response. It throws
        /// on timeout, on a missing marker, or on a non-numeric file id.
        /// </summary>
        public int ExportContentIdAsDocument(int ContentId, string Type, int LayoutId, int TemplateId, int LevelId, int ModuleId, int TimeOutMs)
        {
            Dictionary<string, string> RecordViewHeaders = new Dictionary<string, string>();

            // Get RecordView result and parse out the __RS variable needed for further requests
            Dictionary<string, string> RecordViewGetHeaders = new Dictionary<string, string>();
            // These query values are concatenated without URL encoding, so Type must already be
            // URL-safe.
            string RecordViewPath = "/GenericContent/ExportReportCreation.aspx?contentId=" + ContentId.ToString()
                                                                    + "&exportSourceType=RecordView&templateId="   + TemplateId.ToString()
                                                                    + "&exportType="                            + Type
                                                                    + "&layoutId="                              + LayoutId.ToString()
                                                                    + "&levelId="                               + LevelId.ToString();
            // The web interface gets a Referer for the record view of the content being exported.
            RecordViewGetHeaders.Add("Referer", m_aapi.ArcherBaseUrl + "/GenericContent/Record.aspx?id=" + ContentId + "&RecordSet=True&Mode=View&levelSelection="+ LevelId + "&moduleId="+ModuleId);
            
            // Takes the text between `id="__RS" value="` and the next `" />`. If the marker is
            // missing, Split yields a single element and the [1] index throws
            // IndexOutOfRangeException, which ends the export for this id.
            string out_RecordViewResponse = HTTP_Get_Call(RecordViewPath, RecordViewGetHeaders).Split(new string[] { "id=\"__RS\" value=\"" }, StringSplitOptions.None)[1].Split(new string[] { "\" />" }, StringSplitOptions.None)[0];

            // Make request to Archer to create the document
            RecordViewHeaders.Add("Referer", m_aapi.ArcherBaseUrl + "/GenericContent/ExportReportCreation.aspx?contentId=" + ContentId + "&levelId=" + LevelId + 
                "&exportSourceType=RecordView&exportType=" + Type + "&templateId="+TemplateId.ToString()+"&layoutId="+LayoutId.ToString());
            
            // A form-encoded async postback carrying the extracted __RS value and empty view
            // state; the same body is posted on every poll.
            string RecordViewContent = "scriptManager=ExportReportUpdatePanel%7CExportReportUpdatePanel"
                                                            + "&__RS=" + out_RecordViewResponse
                                                            + "&scriptManager_TSM="
                                                            + "&__EVENTTARGET=ExportReportUpdatePanel"
                                                            + "&__EVENTARGUMENT="
                                                            + "&__VIEWSTATE="
                                                            + "&radwinman_ClientState="
                                                            + "&__ASYNCPOST=true&";

            // Long poll the results until we have a valid response indicating the document is ready
            long finishTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond + TimeOutMs;

            // Stays empty until the completion marker is seen; the loop only exits by finding it
            // or by throwing.
            string out_fileId = "";
            // With TimeOutMs 60000, the deadline is the current millisecond count plus 60000. The
            // check runs before each post, so at least one post is made for any non-negative
            // timeout. A slow final post can run past the deadline by up to HttpTimeout.
            while (true)
            {
                // Stop the running thread if we timeout
                if (DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond > finishTime)
                {
                    throw new Exception("Timeout while waiting for Archer to generate the document");
                }

                // The same path is posted again on every poll, with Referer pointing at the export
                // page.
                string RecordViewResponse = HTTP_Post_Call(RecordViewPath, RecordViewContent, RecordViewHeaders);
                const string completionMarker = "Export Complete!";
                // Matching is case-insensitive, so any casing of the marker counts as complete.
                if (RecordViewResponse.ToLower().Contains(completionMarker.ToLower()))
                {
                    // Takes the text between "?fileId=" and the next "&Type=". If "?fileId=" is
                    // absent, the [1] index throws.
                    out_fileId = RecordViewResponse.Split(new string[] { "?fileId=" }, StringSplitOptions.None)[1].Split(new string[] { "&Type=" }, StringSplitOptions.None)[0];
                    break;
                }
                // Waits 100 ms between polls, so one export sends at most about ten posts a
                // second.
                Thread.Sleep(100);
            }
            try
            {
                // Conversion failure is rethrown with the raw extracted text, so a malformed page
                // fragment shows up in the error.
                return Convert.ToInt32(out_fileId);
            }
            catch(Exception)
            {
                throw new Exception("Invalid fileId returned from Archer: " + out_fileId);
            }      
        }
        #endregion Export Archer GenericContent to Document

        #region Parse JSON Response to/from Models
        /// <summary>
        /// Builds a file model from an attachment response; Name and Bytes are set only when
        /// present and non-null, and Id comes from the caller rather than the JSON.
        /// </summary>
        private ArcherFile JsonToArcherFile(JObject File, int Id)
        {
            ArcherFile readFile = new ArcherFile(Id);

            if (File["AttachmentName"] != null && File["AttachmentName"].Type != JTokenType.Null)
            {
                readFile.Name = (string)File["AttachmentName"];
            }

            if (File["AttachmentBytes"] != null && File["AttachmentBytes"].Type != JTokenType.Null)
            {
                // AttachmentBytes is base64 text; invalid base64 throws FormatException, which
                // GetFiles records as a failed file.
                readFile.Bytes = Convert.FromBase64String((string)File["AttachmentBytes"]);
            }

            return readFile;
        }
        /// <summary>
        /// Copies create and update stamps, each only when present and non-null. Dates stay as the
        /// API's strings; logins are cast to int.
        /// </summary>
        public ArcherUpdateInformation JsonToArcherUpdateInformation(JObject UpdateInfo)
        {
            ArcherUpdateInformation updateInfo = new ArcherUpdateInformation();

            if (UpdateInfo["UpdateDate"] != null && UpdateInfo["UpdateDate"].Type != JTokenType.Null) {
                updateInfo.UpdateDate = (string)UpdateInfo["UpdateDate"];
            }

            if (UpdateInfo["CreateDate"] != null && UpdateInfo["CreateDate"].Type != JTokenType.Null) {
                updateInfo.CreateDate = (string)UpdateInfo["CreateDate"];
            }

            if (UpdateInfo["UpdateLogin"] != null && UpdateInfo["UpdateLogin"].Type != JTokenType.Null) {
                updateInfo.UpdateLogin = (int)UpdateInfo["UpdateLogin"];
            }

            if (UpdateInfo["CreateLogin"] != null && UpdateInfo["CreateLogin"].Type != JTokenType.Null) {
                updateInfo.CreateLogin = (int)UpdateInfo["CreateLogin"];
            }

            return updateInfo;
        }
        /// <summary>
        /// Converts one field value from a content response into an ArcherField, choosing the parse
        /// by the numeric "Type". It returns null when the type is missing or not handled, and
        /// JsonToArcherRecord drops those fields.
        /// </summary>
        private ArcherField JsonToArcherField(JObject Field)
        {

            if (Field["Type"] == null || Field["Type"].Type == JTokenType.Null)
            {
                // Skip fields that dont have a type, it would be null.
                return null;
            }

            // The numeric Type is cast straight to the enum, so any number, known or not, gets
            // through here and is sorted out by the branches below.
            ArcherField toReturn = new ArcherField((ArcherFieldType)((int)Field["Type"]));

            if (Field["FieldId"] != null && Field["FieldId"].Type != JTokenType.Null)
            {
                toReturn.Id = (int)Field["FieldId"];
            }

            // The (JObject) cast gives null when UpdateInformation is absent, and
            // JsonToArcherUpdateInformation then indexes into it.
            toReturn.UpdateInformation = JsonToArcherUpdateInformation((JObject)Field["UpdateInformation"]);

            // Parse the values we can out of the returned json object based on field type
            if (toReturn.Type == ArcherFieldType.Text || toReturn.Type == ArcherFieldType.Date || toReturn.Type == ArcherFieldType.Numeric || toReturn.Type == ArcherFieldType.TrackingId)
            {
                // Values should be easy
                if (Field["Value"] != null && Field["Value"].Type != JTokenType.Null)
                {
                    // The value is kept in string form whatever its JSON type, for example the
                    // number 12.5 becomes "12.5".
                    toReturn.Value = (String)Field["Value"];
                }

            }
            else if(toReturn.Type == ArcherFieldType.ValuesList)
            {
                // Field is a valuesList type
                if (Field["Value"] != null && Field["Value"].Type == JTokenType.Object)
                {
                    // Expects Value as {"ValuesListIds":[...], "OtherText":...}; each id becomes a
                    // selected ArcherValuesListValue.
                    JObject Values = (JObject)Field["Value"];

                    if (Values != null && Values.Type != JTokenType.Null)
                    {
                        if (Values["OtherText"] != null && Values["OtherText"].Type != JTokenType.Null)
                        {
                            toReturn.OtherText = (string)Values["OtherText"];
                        }

                        // A missing ValuesListIds key casts to null and is skipped, leaving the
                        // field with no selections.
                        JArray ValuesListIds = (JArray)Values["ValuesListIds"];
                        if (ValuesListIds != null && ValuesListIds.Type != JTokenType.Null)
                        {
                            foreach (JToken valuesListItem in ValuesListIds)
                            {
                                // Each id is cast to int, so a non-numeric entry throws.
                                ArcherValuesListValue selectedItem = new ArcherValuesListValue((int)valuesListItem);
                                toReturn.AddSelectedItem(selectedItem);
                            }
                        }
                    }
                    
                }
            }
            else if (toReturn.Type == ArcherFieldType.CrossReference)
            {
                // Field is a cross reference type
                if (Field["Value"] != null && Field["Value"].Type == JTokenType.Array)
                {
                    // Expects Value as an array of objects, each with ContentId and optional
                    // LevelId.
                    JArray CrossReferenceRecords = (JArray)Field["Value"];

                    if (CrossReferenceRecords != null && CrossReferenceRecords.Type != JTokenType.Null)
                    {
                        foreach (JObject crossReferenceRecord in CrossReferenceRecords)
                        {
                            // Entries without a ContentId are skipped rather than added with a
                            // default id.
                            if (crossReferenceRecord["ContentId"] != null && crossReferenceRecord["ContentId"].Type != JTokenType.Null)
                            {
                                ArcherCrossReferenceRecord selectedItem = new ArcherCrossReferenceRecord((int)crossReferenceRecord["ContentId"]);

                                if (crossReferenceRecord["LevelId"] != null && crossReferenceRecord["LevelId"].Type != JTokenType.Null)
                                {
                                    selectedItem.LevelId = (int)crossReferenceRecord["LevelId"];
                                }

                                toReturn.AddSelectedItem(selectedItem);
                            }
                        }
                    }
                }
            }
            else if (toReturn.Type == ArcherFieldType.RelatedRecord)
            {
                // Field is a related record type
                if (Field["Value"] != null && Field["Value"].Type == JTokenType.Array)
                {
                    JArray RelatedRecordIds = (JArray)Field["Value"];

                    if (RelatedRecordIds != null && RelatedRecordIds.Type != JTokenType.Null)
                    {
                        foreach (JToken relatedRecordId in RelatedRecordIds)
                        {
                            // Related record values are plain content ids.
                            int id = (int)relatedRecordId;

                            ArcherRelatedRecord selectedItem = new ArcherRelatedRecord(id);
                            toReturn.AddSelectedItem(selectedItem);
                        }
                    }
                }
            }
            else if (toReturn.Type == ArcherFieldType.SubForm)
            {
                // Field is a subform type
                if (Field["Value"] != null && Field["Value"].Type == JTokenType.Array)
                {
                    // Subform values are an array of ids, each read as an int.
                    JArray SubFormIds = (JArray)Field["Value"];

                    if (SubFormIds != null && SubFormIds.Type != JTokenType.Null)
                    {
                        foreach (JToken subFormId in SubFormIds)
                        {
                            // IDs associated to a subform are just ContentIds to other records
                            int id = (int)subFormId;

                            ArcherSubFormRecord selectedItem = new ArcherSubFormRecord(id);
                            toReturn.AddSelectedItem(selectedItem);
                        }
                    }
                }
            }
            else if (toReturn.Type == ArcherFieldType.RecordPermissions || toReturn.Type == ArcherFieldType.UserGroupList)
            {
                // Field is a user/group list type
                if (Field["Value"] != null && Field["Value"].Type == JTokenType.Object)
                {
                    // Expects Value as {"UserList":[...], "GroupList":[...]}; users and groups go
                    // into the same selected-item list and are told apart by their model type.
                    JObject PermissionObject = (JObject)Field["Value"];

                    if (PermissionObject != null && PermissionObject.Type != JTokenType.Null)
                    {
                        // Each list is read only when it is a JSON array; a missing or non-array
                        // list adds nothing.
                        if (PermissionObject["UserList"] != null && PermissionObject["UserList"].Type == JTokenType.Array)
                        {
                            JArray UserList = (JArray)PermissionObject["UserList"];
                            if (UserList != null && UserList.Type != JTokenType.Null)
                            {
                                foreach (JObject userItem in UserList)
                                {
                                    ArcherUser selectedItem = new ArcherUser();

                                    if (userItem["Id"] != null && userItem["Id"].Type != JTokenType.Null)
                                    {
                                        selectedItem.Id = (int)userItem["Id"];
                                    }

                                    if (userItem["HasRead"] != null && userItem["HasRead"].Type != JTokenType.Null)
                                    {
                                        selectedItem.HasRead = (bool)userItem["HasRead"];
                                    }

                                    if (userItem["HasUpdate"] != null && userItem["HasUpdate"].Type != JTokenType.Null)
                                    {
                                        selectedItem.HasUpdate = (bool)userItem["HasUpdate"];
                                    }

                                    if (userItem["HasDelete"] != null && userItem["HasDelete"].Type != JTokenType.Null)
                                    {
                                        selectedItem.HasDelete = (bool)userItem["HasDelete"];
                                    }

                                    toReturn.AddSelectedItem(selectedItem);
                                }
                            }
                        }

                        // Groups are added after users, so selected items hold all users first,
                        // then all groups.
                        if (PermissionObject["GroupList"] != null && PermissionObject["GroupList"].Type == JTokenType.Array)
                        {
                            JArray GroupList = (JArray)PermissionObject["GroupList"];
                            if (GroupList != null && GroupList.Type != JTokenType.Null)
                            {
                                foreach (JObject groupItem in GroupList)
                                {
                                   
                                    ArcherGroup selectedItem = new ArcherGroup();

                                    if (groupItem["Id"] != null && groupItem["Id"].Type != JTokenType.Null)
                                    {
                                        selectedItem.Id = (int)groupItem["Id"];
                                    }

                                    if (groupItem["HasRead"] != null && groupItem["HasRead"].Type != JTokenType.Null)
                                    {
                                        selectedItem.HasRead = (bool)groupItem["HasRead"];
                                    }

                                    if (groupItem["HasUpdate"] != null && groupItem["HasUpdate"].Type != JTokenType.Null)
                                    {
                                        selectedItem.HasUpdate = (bool)groupItem["HasUpdate"];
                                    }

                                    if (groupItem["HasDelete"] != null && groupItem["HasDelete"].Type != JTokenType.Null)
                                    {
                                        selectedItem.HasDelete = (bool)groupItem["HasDelete"];
                                    }

                                    toReturn.AddSelectedItem(selectedItem);
                                }
                            }
                        }
                    }
                }
            }
            else if (toReturn.Type == ArcherFieldType.Attachement || toReturn.Type == ArcherFieldType.Image)
            {
                // Field is an attachment or image type
                if (Field["Value"] != null && Field["Value"].Type == JTokenType.Array)
                {
                    // Attachment and image values are file ids; only ids are read here and
                    // GetFiles fetches the names and bytes.
                    JArray ValuesListIds = (JArray)Field["Value"];

                    if (ValuesListIds != null && ValuesListIds.Type != JTokenType.Null)
                    {
                        foreach (JToken valuesListItem in ValuesListIds)
                        {
                            int id = (int)valuesListItem;

                            ArcherFile selectedItem = new ArcherFile(id);
                            toReturn.AddSelectedItem(selectedItem);
                        }
                    }
                }
            }
            else if (toReturn.Type == ArcherFieldType.ExternalLinks)
            {
                // Field is an external links type
                if (Field["Value"] != null && Field["Value"].Type == JTokenType.Array)
                {
                    JArray ExternalLinks = (JArray)Field["Value"];

                    if (ExternalLinks != null && ExternalLinks.Type != JTokenType.Null)
                    {
                        foreach (JObject ExternalLink in ExternalLinks)
                        {
                            // Id is cast without a null check, so a link entry lacking "Id" throws
                            // and the whole record fails to parse.
                            ArcherExternalLink selectedItem = new ArcherExternalLink((int)ExternalLink["Id"]);

                            if (ExternalLink["Name"] != null && ExternalLink["Name"].Type != JTokenType.Null)
                            {
                                selectedItem.Name = (string)ExternalLink["Name"];
                            }

                            if (ExternalLink["Url"] != null && ExternalLink["Url"].Type != JTokenType.Null)
                            {
                                selectedItem.Url = (string)ExternalLink["Url"];
                            }

                            if (ExternalLink["SortOrder"] != null && ExternalLink["SortOrder"].Type != JTokenType.Null)
                            {
                                selectedItem.SortOrder = (int)ExternalLink["SortOrder"];
                            }

                            toReturn.AddSelectedItem(selectedItem);
                        }
                    }
                }
            }
            else if (toReturn.Type == ArcherFieldType.IPAddress)
            {
                // Values should be easy
                if (Field["IpAddressBytes"] != null && Field["IpAddressBytes"].Type != JTokenType.Null)
                {
                    // IP address fields carry their data in "IpAddressBytes" beside "Value", not
                    // in it; _BuildArcherFieldJson writes the same key.
                    toReturn.Value = (String)Field["IpAddressBytes"];
                }
            }
            else
            {
                // Unhandled types are logged at debug level and dropped from the record rather
                // than raising an error.
                EVRERENLogger.Debug("Support for field type '" + toReturn.Type.ToString() + "' not yet implemented in The Archer API Client Library for Rest Content Retrieval");
                return null;
            }

            return toReturn;
        }
        /// <summary>
        /// Builds a record model from a content response, or returns null when "Id" is missing or
        /// null. Each entry of FieldContents becomes a field; types the parser does not handle are
        /// left out.
        /// </summary>
        public ArcherRecord JsonToArcherRecord(JObject Record)
        {
            // For records, we must not have a value null. It is ok that a record is returned with no information
            // in it. Return null if the contentId is not valid.
            if (Record["Id"] == null || Record["Id"].Type == JTokenType.Null) {
                return null;
            }

            // ContentId comes from "Id"; the other top-level values are optional and keep their
            // model defaults when absent.
            ArcherRecord toReturn = new ArcherRecord((int)Record["Id"]);

            if (Record["LevelId"] != null && Record["LevelId"].Type != JTokenType.Null) {
                toReturn.LevelId = (int)Record["LevelId"];
            }

            if (Record["SequentialId"] != null && Record["SequentialId"].Type != JTokenType.Null) {
                toReturn.SequentialId = (int)Record["SequentialId"];
            }

            if (Record["LastUpdated"] != null && Record["LastUpdated"].Type != JTokenType.Null) {
                toReturn.LastUpdated = (string)Record["LastUpdated"];
            }

            if (Record["Version"] != null && Record["Version"].Type != JTokenType.Null) {
                toReturn.Version = (int)Record["Version"];
            }

            // As with fields, the (JObject) cast yields null when UpdateInformation is absent.
            toReturn.UpdateInformation = JsonToArcherUpdateInformation((JObject)Record["UpdateInformation"]);

            // Grab the the field definitions if we can, with their names
            Dictionary<string, JObject> fieldsRaw = Record["FieldContents"].ToObject<Dictionary<string, JObject>>();

            // FieldContents is keyed by field id text, but each field takes its Id from its own
            // "FieldId" value, not from the key.
            if(fieldsRaw != null) {
                foreach (string fieldId in fieldsRaw.Keys) {
                    // Null results, from missing or unsupported types, are skipped so that only
                    // parsed fields are added.
                    ArcherField fieldResponse = this.JsonToArcherField(fieldsRaw[fieldId]);
                    if (fieldResponse != null) {
                        toReturn.AddField(fieldResponse);
                    }
                }
            }

            return toReturn;
        }

        #endregion Parse JSON Response to/from Models

        #region Parse Models to JSON For Request
        /// <summary>
        /// Request body for attachment upload; Bytes is base64-encoded, so a file with null Bytes
        /// throws here.
        /// </summary>
        private JObject _BuildArcherFileJson(ArcherFile file)
        {
            JObject ArcherFile = new JObject { new JProperty("AttachmentName", file.Name),
                                               new JProperty("AttachmentBytes", Convert.ToBase64String(file.Bytes))
            };

            return ArcherFile;
        }

        /// <summary>
        /// Wraps a record as {"Content": {...}}, the body used for both creating and updating
        /// content.
        /// </summary>
        private JObject _BuildArcherAPIContentJson(ArcherRecord record)
        {
            JObject RecordContainer = new JObject { new JProperty("Content", this._BuildArcherRecordJson(record))

            };

            return RecordContainer;
        }

        /// <summary>
        /// Same as the plain content wrapper plus SubformFieldId, which CreateUpdateArcherRecords
        /// adds when a positive subform field id is given.
        /// </summary>
        private JObject _BuildArcherAPISubFormContentJson(ArcherRecord record, int subformFieldId)
        {
            JObject RecordContainer = new JObject { new JProperty("Content", this._BuildArcherRecordJson(record)),
                                                    new JProperty("SubformFieldId", subformFieldId)
            };

            return RecordContainer;
        }

        /// <summary>
        /// Builds {"LevelId", "FieldContents"} with FieldContents keyed by field id. Fields whose
        /// builder returns null are left out, and "Id" is added only for updates.
        /// </summary>
        private JObject _BuildArcherRecordJson(ArcherRecord record)
        {
            // A null from _BuildArcherFieldJson becomes a JSON null property value, which the
            // Where filter removes. Two fields with the same Id would produce duplicate property
            // names, which JObject rejects with an exception.
            JObject RecordContainer = new JObject { new JProperty("LevelId", record.LevelId),
                                                    new JProperty("FieldContents", new JObject { record.GetFields().Select(field => new JProperty(field.Id.ToString(),this._BuildArcherFieldJson(field))).Where(property => property.Value.Type != JTokenType.Null) })
            };

            // If this is an update we must add the contentId for the row being updated
            if (record.ContentId > 0)
            {
                // A ContentId of 1 or more marks the body as an update of that record; -1 leaves
                // it out, which CreateUpdateArcherRecords sends as a create (POST).
                RecordContainer.Add(new JProperty("Id", record.ContentId));
            }

            return RecordContainer;
        }

        /// <summary>
        /// Builds one field's request JSON by type: {"FieldId", "Type", "Value"}, or
        /// "IpAddressBytes" for IP fields. It returns null for read-only or unsupported types,
        /// which leaves that field out of the request.
        /// </summary>
        private JObject _BuildArcherFieldJson(ArcherField field)
        {
            JObject ArcherFieldJson = new JObject { new JProperty("FieldId", field.Id),
                                                    new JProperty("Type", (int)field.Type)
            };

            // Depending on the field type, we need to populate things a bit differently
            if (field.Type == ArcherFieldType.Text || field.Type == ArcherFieldType.Date) {
                // Text and date values are sent as the raw strings held in the model.
                ArcherFieldJson.Add(new JProperty("Value", field.Value));
            }
            else if (field.Type == ArcherFieldType.Numeric) {
                try {
                    // Parsed with the invariant culture: "12.50" is sent as 12.50. Commas count as
                    // thousands separators, so "1,5" becomes 15.
                    ArcherFieldJson.Add(new JProperty("Value", decimal.Parse(field.Value, System.Globalization.CultureInfo.InvariantCulture)));
                }
                catch (Exception) {
                    // A value that cannot be parsed, including null, is sent as a JSON null rather
                    // than dropping the field, since the field object itself is not null.
                    ArcherFieldJson.Add(new JProperty("Value", null));
                }
            }
            else if(field.Type == ArcherFieldType.ValuesList) {
                // Sent as {"ValuesListIds":[ids], "OtherText":...} using each selected item's Id.
                JObject ValuesList = new JObject();

                JArray ValuesListIds = new JArray();
                foreach (ArcherSelectedObject item in field.GetSelectedItems())
                {
                    ValuesListIds.Add(item.Id);
                }
                ValuesList.Add(new JProperty("ValuesListIds", ValuesListIds));
                ValuesList.Add(new JProperty("OtherText", field.OtherText));
                     
                ArcherFieldJson.Add(new JProperty("Value", ValuesList));
            }
            else if (field.Type == ArcherFieldType.SubForm || field.Type == ArcherFieldType.RelatedRecord || field.Type == ArcherFieldType.CrossReference) {
                // These reference types are all written as a flat array of ids; LevelId from cross
                // references is not sent back.
                JArray ItemList = new JArray();
                foreach (ArcherSelectedObject item in field.GetSelectedItems())
                {
                    ItemList.Add(item.Id);
                }
                ArcherFieldJson.Add(new JProperty("Value", ItemList));
            }
            else if (field.Type == ArcherFieldType.RecordPermissions || field.Type == ArcherFieldType.UserGroupList) {
                JArray UserList = new JArray();
                JArray GroupList = new JArray();

                // Selected items that are neither users nor groups are ignored.
                foreach (ArcherSelectedObject itemObj in field.GetSelectedItems())
                {
                    if(itemObj is ArcherUser){
                        ArcherUser item = (ArcherUser)itemObj;

                        JObject fieldJson = new JObject { new JProperty("Id", item.Id),
                                                          new JProperty("HasRead", item.HasRead),
                                                          new JProperty("HasUpdate", item.HasUpdate),
                                                          new JProperty("HasDelete", item.HasDelete)
                        };

                        UserList.Add(fieldJson);
                    }
                    else if (itemObj is ArcherGroup)
                    {
                        ArcherGroup item = (ArcherGroup)itemObj;

                        JObject fieldJson = new JObject { new JProperty("Id", item.Id),
                                                          new JProperty("HasRead", item.HasRead),
                                                          new JProperty("HasUpdate", item.HasUpdate),
                                                          new JProperty("HasDelete", item.HasDelete)
                        };

                        GroupList.Add(fieldJson);
                    }
                }

                // Both lists are always sent, so a field with no selections is sent with two empty
                // lists.
                JObject valuesArray = new JObject { new JProperty("UserList", UserList),
                                                    new JProperty("GroupList", GroupList)
                };

                ArcherFieldJson.Add(new JProperty("Value", valuesArray));
            }
            else if (field.Type == ArcherFieldType.Attachement || field.Type == ArcherFieldType.Image)
            {
                // Only file ids are sent; the files themselves must already exist, for example
                // created through CreateFiles.
                JArray ItemList = new JArray();
                foreach (ArcherSelectedObject item in field.GetSelectedItems())
                {
                    ItemList.Add(item.Id);
                }
                ArcherFieldJson.Add(new JProperty("Value", ItemList));
            }
            else if (field.Type == ArcherFieldType.ExternalLinks) {
                JArray linkArray = new JArray();

                // Every selected item is cast to ArcherExternalLink, so any other item type in
                // this field throws InvalidCastException.
                foreach (ArcherExternalLink item in field.GetSelectedItems())
                {
                    JObject fieldJson = new JObject { new JProperty("Name", item.Name),
                                                      new JProperty("Url", item.Url)
                    };

                    // Links with an Id of 0 or less are sent with Name and Url only, so the server
                    // treats them as new.
                    if(item.Id > 0) {
                        fieldJson.Add(new JProperty("Id", item.Id));

                        // SortOrder is sent only for existing links with a positive sort order.
                        if(item.SortOrder > 0) {
                            fieldJson.Add(new JProperty("SortOrder", item.SortOrder));
                        }
                    }

                    linkArray.Add(fieldJson);
                }

                ArcherFieldJson.Add(new JProperty("Value", linkArray));
            }
            else if (field.Type == ArcherFieldType.IPAddress)
            {
                // Unlike other types, the value goes under "IpAddressBytes", matching how
                // JsonToArcherField reads it.
                ArcherFieldJson.Add(new JProperty("IpAddressBytes", field.Value));
            }
            else
            {
                // These types are read-only or system-maintained in this client, so they are
                // silently left out of create and update bodies.
                if (field.Type == ArcherFieldType.TrackingId || field.Type == ArcherFieldType.CrossApplicationStatusTracking || field.Type == ArcherFieldType.Matrix ||
                    field.Type == ArcherFieldType.LastUpdateDate || field.Type == ArcherFieldType.FirstPublishedDate || field.Type == ArcherFieldType.RecordStatus ||
                    field.Type == ArcherFieldType.HistoryLog || field.Type == ArcherFieldType.MultipleReferenceDisplayControl || field.Type == ArcherFieldType.AccessHistory ||
                    field.Type == ArcherFieldType.Scheduler || field.Type == ArcherFieldType.CrossApplicationStatusTrackingFieldValue) {

                    // These field types do not get exported
                    return null;
                }

                // Log that we are not saving a field of an unhandled type
                EVRERENLogger.Debug("Support for field type '" + field.Type.ToString() + "' not yet implemented in The Archer API Client Library for Rest Create/Update");
                // Any other type is logged and left out; the rest of the record is still sent.
                return null;
            }
            return ArcherFieldJson;
        }
        #endregion Parse Models to JSON For Request

        #region Public Rest Calls
        #region Content Calls
        /// <summary>
        /// Reads the layouts of a level with a POST whose GET override carries an empty JSON body.
        /// </summary>
        public List<JObject> GetLayoutsByLevelId(int LevelId) {
            return REST_Handle_JSON_Response(REST_Post_Sync((string)m_staticConfigVars["RestLevelLayoutPath"] + "/" + LevelId.ToString(), new JObject(), true));
        }

        /// <summary>
        /// Lists every level with the same POST and GET override read pattern.
        /// </summary>
        public List<JObject> GetAllLevels() {
            return REST_Handle_JSON_Response(REST_Post_Sync((string)m_staticConfigVars["RestLevelPath"], new JObject(), true));
        }

        /// <summary>
        /// oDataFilter, when given, must be JSON text; it becomes the request body of the
        /// overridden read.
        /// </summary>
        public List<JObject> GetAllApplications(String oDataFilter = null) {
            JObject oData = oDataFilter == null ? new JObject() : JObject.Parse(oDataFilter);
            return REST_Handle_JSON_Response(REST_Post_Sync((string)m_staticConfigVars["RestApplicationPath"], oData, true));
        }

        /// <summary>
        /// Lists the field definitions of one application by id.
        /// </summary>
        public List<JObject> GetAllApplicationFields(int applicationId) {
            return REST_Handle_JSON_Response(REST_Post_Sync((string)m_staticConfigVars["RestFieldApplicationPath"] + "/" + applicationId, new JObject(), true));
        }

        /// <summary>
        /// Lists the field definitions of one level by id.
        /// </summary>
        public List<JObject> GetAllLevelFields(int levelId) {
            return REST_Handle_JSON_Response(REST_Post_Sync((string)m_staticConfigVars["RestFieldLevelPath"] + "/" + levelId, new JObject(), true));
        }

        /// <summary>
        /// resourceUrl is relative to "/api/core" and is supplied by the caller; requestBody must
        /// be JSON text. Each returned object is passed to DataFeedHistoryRecord.
        /// </summary>
        public List<DataFeedHistoryRecord> GetDataFeedHistory(String resourceUrl, String requestBody) {
            List<DataFeedHistoryRecord> records = new List<DataFeedHistoryRecord>();
            JObject jsonRequestBody = JObject.Parse(requestBody);
            foreach (JObject obj in REST_Handle_JSON_Response(REST_Post_Sync(resourceUrl, jsonRequestBody, true))) {
                records.Add(new DataFeedHistoryRecord(obj));
            }
            return records;
        }

        /// <summary>
        /// Appends the id to the caller's path and reads the messages with a plain GET.
        /// </summary>
        public List<DataFeedMessageRecord> GetDataFeedMessages(String resourceUrl, int id) {
            resourceUrl += "/" + id;
            List<DataFeedMessageRecord> records = new List<DataFeedMessageRecord>();
            foreach (JObject obj in REST_Handle_JSON_Response(REST_Get_Sync(resourceUrl))) {
                records.Add(new DataFeedMessageRecord(obj));
            }
            return records;
        }
        #endregion Content Calls

        #region File API Calls
        /// <summary>
        /// Uploads each file concurrently and writes the outcome back onto the input objects: on
        /// success Id is set and APIFailure cleared, otherwise APIFailure and APIErrorMessage are
        /// set. Nothing is returned, so callers check each file afterwards.
        /// </summary>
        public void CreateFiles(List<ArcherFile> Files) {


            List<ArcherAsyncCall> Calls = new List<ArcherAsyncCall>();
            foreach (ArcherFile file in Files) {
                // The file object itself is the tracking object, so each response updates the
                // instance the caller passed.
                ArcherAsyncCall newCall = new ArcherAsyncCall() { RequestType = "POST", CallPath = (string)m_staticConfigVars["AttachmentPath"], RequestBody = this._BuildArcherFileJson(file).ToString(), TrackingObject = file };
                EVREREN.Integration.Common.Logging.EVRERENLogger.Trace("call.CallPath: " + newCall.CallPath + "\r\ncall.RequestType: " + newCall.RequestType + "\r\ncall.RequestBody: " + newCall.RequestBody + ".");
                Calls.Add(newCall);
            }

            // Results are matched through TrackingObject, so the order in which they are processed
            // does not matter.
            foreach(ArcherAsyncCallReturn responseObject in REST_Handle_Async_Calls(Calls)) {
                ArcherFile responseFile = (ArcherFile)responseObject.TrackingObject;

                if (!responseObject.Failed) {
                    try {
                        List<JObject> response = REST_Handle_JSON_Response(responseObject.Response);
                        // The new attachment id is read from the first successful object's "Id".
                        responseFile.Id = (int)response[0]["Id"];
                        responseFile.APIErrorMessage = string.Empty;
                        responseFile.APIFailure = false;
                    } catch (Exception ex) {
                        responseFile.APIErrorMessage = ex.Message;
                        responseFile.APIFailure = true;
                    }
                }
                else {
                    // Transport or non-200 failures carry the message captured by
                    // REST_Handle_Async_Calls.
                    responseFile.APIErrorMessage = responseObject.ErrorMessage;
                    responseFile.APIFailure = true;
                }
            }
        }

        /// <summary>
        /// Creates or updates records concurrently and writes the resulting content id or the error
        /// back onto each record. A positive subFormFieldId makes every body a subform content
        /// body.
        /// </summary>
        public void CreateUpdateArcherRecords(List<ArcherRecord> records, int subFormFieldId) {

            List<ArcherAsyncCall> Calls = new List<ArcherAsyncCall>();
            foreach (ArcherRecord record in records) {
                ArcherAsyncCall newCall = new ArcherAsyncCall();

                // Only exactly -1 selects create (POST); any other ContentId is sent as an update
                // (PUT).
                if (record.ContentId == -1)
                {
                    newCall.RequestType = "POST";
                }
                else
                {
                    newCall.RequestType = "PUT";
                }

                newCall.CallPath = (string)m_staticConfigVars["ContentPath"];

                // A value of 0 or less means the records are not subform entries.
                if (subFormFieldId > 0)
                {
                    newCall.RequestBody = this._BuildArcherAPISubFormContentJson(record, subFormFieldId).ToString();
                }
                else
                {
                    newCall.RequestBody = this._BuildArcherAPIContentJson(record).ToString();
                }
                EVREREN.Integration.Common.Logging.EVRERENLogger.Trace("call.RequestBody = " + newCall.RequestBody + ".");
                // The record is the tracking object, so its ContentId and failure flags are
                // updated in place.
                newCall.TrackingObject = record;

                Calls.Add(newCall);
            }

            foreach (ArcherAsyncCallReturn responseObject in REST_Handle_Async_Calls(Calls)) {
                ArcherRecord responseRecord = (ArcherRecord)responseObject.TrackingObject;

                if (!responseObject.Failed) {
                    try {
                        List<JObject> response = REST_Handle_JSON_Response(responseObject.Response);
                        // Created records receive their new id here; updated records get back the
                        // id the server returns.
                        responseRecord.ContentId = (int)response[0]["Id"];
                        responseRecord.APIErrorMessage = string.Empty;
                        responseRecord.APIFailure = false;
                    }
                    catch (Exception ex) {
                        responseRecord.APIErrorMessage = ex.Message;
                        responseRecord.APIFailure = true;
                    }
                }
                else {
                    responseRecord.APIErrorMessage = responseObject.ErrorMessage;
                    responseRecord.APIFailure = true;
                }
            }
        }

        /// <summary>
        /// Fetches files concurrently and returns one ArcherFile per requested id, including failed
        /// ones marked with APIFailure. The order follows the result list rather than Ids.
        /// </summary>
        public List<ArcherFile> GetFiles(List<int> Ids) {

            List<ArcherFile> Files = new List<ArcherFile>();

            List<ArcherAsyncCall> Calls = new List<ArcherAsyncCall>();
            foreach (int FileId in Ids) {

                // A POST with a GET override reads the attachment at AttachmentPath/id.
                ArcherAsyncCall newCall = new ArcherAsyncCall() { RequestType = "POST", CallPath = (string)m_staticConfigVars["AttachmentPath"] + "/" + FileId.ToString(), GetOverride = true, TrackingObject = FileId };
                Calls.Add(newCall);
            }

            foreach (ArcherAsyncCallReturn responseObject in REST_Handle_Async_Calls(Calls)) {
                // The requested id is carried as the tracking object, so failed files still report
                // which id they were for.
                int Id = (int)responseObject.TrackingObject;

                if (!responseObject.Failed) {
                    try {
                        List<JObject> response = REST_Handle_JSON_Response(responseObject.Response);
                        ArcherFile file = JsonToArcherFile(response[0], Id);
                        Files.Add(file);
                    } 
                    catch (Exception ex) {
                        ArcherFile file = new ArcherFile(Id) { APIFailure = true, APIErrorMessage = ex.Message };
                        Files.Add(file);
                    }
                }
                else {
                    ArcherFile file = new ArcherFile(Id) { APIFailure = true, APIErrorMessage = responseObject.ErrorMessage };
                    Files.Add(file);
                }
            }

            return Files;
        }
        #endregion File API Calls

        #region Content API Calls
        /// <summary>
        /// Fetches records concurrently. Failed fetches come back as records flagged with
        /// APIFailure; a response with no "Id" is dropped, so the result can be shorter than
        /// ContentIds.
        /// </summary>
        public List<ArcherRecord> GetContentRecords(List<int> ContentIds) {
            List<ArcherRecord> Records = new List<ArcherRecord>();
            List<ArcherAsyncCall> Calls = new List<ArcherAsyncCall>();
            foreach (int ContentId in ContentIds) {

                ArcherAsyncCall newCall = new ArcherAsyncCall() { RequestType = "POST", CallPath = (string)m_staticConfigVars["ContentPath"] + "/" + ContentId.ToString(), GetOverride = true, TrackingObject = ContentId };
                Calls.Add(newCall);
            }

            foreach (ArcherAsyncCallReturn responseObject in REST_Handle_Async_Calls(Calls)) {
                int Id = (int)responseObject.TrackingObject;

                if (!responseObject.Failed) {
                    try {
                        List<JObject> response = REST_Handle_JSON_Response(responseObject.Response);
                        ArcherRecord record = JsonToArcherRecord(response[0]);
                        // JsonToArcherRecord returns null when the response lacks an id; such a
                        // record is left out without any error entry.
                        if(record!= null) {
                            Records.Add(record);
                        }
                    }
                    catch (Exception ex) {
                        ArcherRecord file = new ArcherRecord(Id) { APIFailure = true, APIErrorMessage = ex.Message };
                        Records.Add(file);
                    }
                }
                else {
                    ArcherRecord file = new ArcherRecord(Id) { APIFailure = true, APIErrorMessage = responseObject.ErrorMessage };
                    Records.Add(file);
                }
            }

            return Records;
        }
        #endregion Content API Calls

        #region Session Calls
        /// <summary>
        /// Logs in and returns a session token. Outside multi-tenant mode the new token, user id,
        /// user name, instance and user config are stored in m_aapi and saved. In multi-tenant mode
        /// the token is only returned. Any login failure is reported with a single generic message.
        /// </summary>
        public String Authenticate(String Instance, String Username, String Password, bool isMultiTenant = false) {

            string validatedUserToken = string.Empty;

            // An existing token is checked first; a validation failure is only logged at trace
            // level and swallowed. Either way, execution continues to the login request below.
            if (!isMultiTenant && m_aapi.GetSessionToken() != string.Empty) {
                try {
                    //First we should validate to see if a new login is actually required by checking for a valid session
                    EVRERENLogger.Trace("Validating existing session to see if a new authentication is needed.");
                    // ValidateSession throws when the session is not valid, which jumps to the
                    // catch below and skips the state updates.
                    ValidateSession(m_aapi.GetAuthenticatedUserId(), m_aapi.GetSessionToken());
                    m_aapi.SetUserName(Username);
                    m_aapi.SetInstance(Instance);
                    m_aapi.SaveState();
                    validatedUserToken = m_aapi.GetSessionToken();
                }
                catch (Exception) {
                    EVRERENLogger.Trace("Exception encountered validating existing session. This probably means that a new session is needed.");
                }
            }

            // The credentials are sent in the JSON body of a plain POST, with no method override.
            JObject loginSession = new JObject { new JProperty("InstanceName", Instance),
                                                 new JProperty("Username", Username),
                                                 new JProperty("Password", Password)
            };
            
            JObject loginAttempt;
            try {
                EVRERENLogger.Trace("Authenticating through the REST API.");
                // The first successful object holds SessionToken, UserId and UserConfig.
                loginAttempt = REST_Handle_JSON_Response(REST_Post_Sync((string)m_staticConfigVars["SecurityLoginPath"], loginSession, false))[0];
            }
            catch (Exception ex) {
                //We do not want to expose exactly which instances exist or for that matter MOST anything.
                //This message is therefore more general than it frankly needs to be. It could be specific,
                //but that is frankly a poor practice.
                EVRERENLogger.Debug("Exception encountered authenticating through the ArcherRestHelper: " + ex.Message + "\r\n" + EVREREN.Integration.Common.Extensions.Extensions.Unwind(ex) + ".");
                throw new Exception("Archer Authentication Failed. Please verify username, password, instance, and SSL Trust Settings.");
            }

            // Handle successful authentication
            if (!isMultiTenant) {
                // Stored here, the new token is used by HandleAuthorizationHeaders on every later
                // REST call made through this helper.
                m_aapi.SetSessionToken((string)loginAttempt["SessionToken"]);
                m_aapi.SetAuthenticatedUserId((int)loginAttempt["UserId"]);
                m_aapi.SetUserName(Username);
                m_aapi.SetInstance(Instance);
                m_aapi.SetAuthenticatedUserConfig((JObject)loginAttempt["UserConfig"]);
                m_aapi.SaveState();
                validatedUserToken = m_aapi.GetSessionToken();
            }
            else {
                // For a multitenant session, return the new token without storing it.
                validatedUserToken = (string)loginAttempt["SessionToken"];
            }

            return validatedUserToken;
        }

        /// <summary>
        /// Ends the given session, not necessarily the stored one, and returns the first result
        /// object; a failure throws.
        /// </summary>
        public JObject Logout(String sessionToken) {

            JObject logoutRequest = new JObject { new JProperty("Value", sessionToken) };

            return REST_Handle_JSON_Response(REST_Post_Sync((string)m_staticConfigVars["SecurityLogoutPath"], logoutRequest, false))[0];
        }

        /// <summary>
        /// Uses the stored authenticated user id with the given token.
        /// </summary>
        public JObject ValidateSession(String SessionToken) {

            return ValidateSession(this.m_aapi.GetAuthenticatedUserId(), SessionToken);
        }

        /// <summary>
        /// Returns the first result object when the session is valid; otherwise
        /// REST_Handle_JSON_Response or the status check throws, which Authenticate relies on.
        /// </summary>
        public JObject ValidateSession(int UserId, String SessionToken)
        {
            JObject session = new JObject { new JProperty("SessionToken", SessionToken),
                                            new JProperty("UserId", UserId)
            };

            // The token is sent both as a path segment and in the body.
            return REST_Handle_JSON_Response(REST_Post_Sync((string)m_staticConfigVars["ValidateSessionPath"] + "/" + SessionToken, session, false))[0];
        }
        #endregion Session Calls

        #region User Calls
        /// <summary>
        /// Appends the user id to the caller's path and returns the user only if exactly one comes
        /// back; otherwise it returns null.
        /// </summary>
        public ArcherUserRecord GetUser(String resourceUrl, int userId) {
            resourceUrl += "/" + userId;
            List<ArcherUserRecord> users = GetUsers(resourceUrl);
            // GetUsers never returns null, so the count check alone decides between a user and
            // null.
            if (users != null && users.Count == 1) {
                return users[0];
            }
            return null;
        }

        /// <summary>
        /// requestBody must be JSON text; it is parsed before sending, so invalid JSON throws
        /// before any request is made.
        /// </summary>
        public List<JObject> PostUser(String requestBody) {
            return REST_Handle_JSON_Response(REST_Post_Sync((string)m_staticConfigVars["UserPath"], JObject.Parse(requestBody), false));
        }

        /// <summary>
        /// Updates by PUT to resourceUrl/userId with the parsed JSON body.
        /// </summary>
        public List<JObject> PutUser(String resourceUrl, int userId, String requestBody) {
            resourceUrl += "/" + userId;
            return REST_Handle_JSON_Response(REST_Put_Sync(resourceUrl, JObject.Parse(requestBody), false));
        }

        /// <summary>
        /// With an OData filter the read is a POST with GET override carrying the filter; without
        /// one it is a plain GET.
        /// </summary>
        public List<ArcherContactRecord> GetUserContacts(string resourceUrl, String oDataFilter = null) {
            List<ArcherContactRecord> contacts = new List<ArcherContactRecord>();
            List<JObject> users = null;
            // oDataFilter must be JSON text, since it is parsed into the request body.
            if(oDataFilter != null) {
                users = REST_Handle_JSON_Response(REST_Post_Sync(resourceUrl, JObject.Parse(oDataFilter), true));
            }
            else {
                users = REST_Handle_JSON_Response(REST_Get_Sync(resourceUrl));
            }
            foreach (JObject obj in users) {
                contacts.Add(new ArcherContactRecord(obj));
            }
            return contacts;
        }

        /// <summary>
        /// Same filter or GET choice as GetUserContacts, against UsersByGroupPath/groupId.
        /// </summary>
        public List<ArcherUserRecord> GetUsersByGroup(int groupId, String oDataFilter = null) {
            List<ArcherUserRecord> users = new List<ArcherUserRecord>();
            List<JObject> userObjs = null;
            string resourceUrl = (string)m_staticConfigVars["UsersByGroupPath"] + "/" + groupId;
            if (oDataFilter != null) {
                userObjs = REST_Handle_JSON_Response(REST_Post_Sync(resourceUrl, JObject.Parse(oDataFilter), true));
            }
            else {
                userObjs = REST_Handle_JSON_Response(REST_Get_Sync(resourceUrl));
            }
            foreach (JObject obj in userObjs) {
                users.Add(new ArcherUserRecord(obj));
            }
            return users;
        }

        /// <summary>
        /// resourceUrl is relative to "/api/core". Each object becomes an ArcherUserRecord; an
        /// empty response gives an empty list.
        /// </summary>
        public List<ArcherUserRecord> GetUsers(String resourceUrl, String oDataFilter = null) {
            List<ArcherUserRecord> users = new List<ArcherUserRecord>();
            List<JObject> userObjs = null;
            if(oDataFilter != null) {
                userObjs = REST_Handle_JSON_Response(REST_Post_Sync(resourceUrl, JObject.Parse(oDataFilter), true));
            }
            else {
                userObjs = REST_Handle_JSON_Response(REST_Get_Sync(resourceUrl));
            }
            foreach (JObject obj in userObjs) {
                users.Add(new ArcherUserRecord(obj));
            }
            return users;
        }

        /// <summary>
        /// Returns true only when exactly one successful object comes back; API or HTTP failures
        /// throw rather than return false.
        /// </summary>
        public bool ActivateUser(int userId) {
            bool successful = false;
            List<JObject> result = REST_Handle_JSON_Response(REST_Post_Sync((string)m_staticConfigVars["ActivateUserPath"] + "/" + userId, new JObject(), false));
            // False is reached only when the response holds zero or more than one successful
            // object.
            if(result != null && result.Count == 1) {
                successful = true;
            }
            return successful;
        }

        /// <summary>
        /// Same pattern as ActivateUser, posting to the inactive-status path.
        /// </summary>
        public bool DeactivateUser(int userId) {
            bool successful = false;
            List<JObject> result = REST_Handle_JSON_Response(REST_Post_Sync((string)m_staticConfigVars["DeactivateUserPath"] + "/" + userId, new JObject(), false));
            if(result != null && result.Count == 1) {
                successful = true;
            }
            return successful;
        }

        /// <summary>
        /// DELETE to UserPath/userId; like the status changes, failures throw and false means an
        /// unexpected result count.
        /// </summary>
        public bool DeleteUser(int userId) {
            bool successful = false;
            List<JObject> result = REST_Handle_JSON_Response(REST_Delete_Sync((string)m_staticConfigVars["UserPath"] + "/" + userId));
            if(result != null && result.Count == 1) {
                successful = true;
            }
            return successful;
        }

        /// <summary>
        /// requestBody is JSON text sent by PUT to the password path.
        /// </summary>
        public bool ResetPasswordForUser(String requestBody) {
            bool successful = false;
            List<JObject> result = REST_Handle_JSON_Response(REST_Put_Sync((string)m_staticConfigVars["UserPasswordPath"], JObject.Parse(requestBody), false));
            if(result != null && result.Count == 1) {
                successful = true;
            }
            return successful;
        }
        #endregion User Calls

        #region
        // http://your_host/ws/api/datafeed/execution
        public int ExecuteDataFeed(String feedGuid, bool includeReferenceFeeds = false) {
            // Stays -1 only if the call throws, and the exception is passed on, so a normal return
            // always carries a parsed id.
            int datafeedHistoryId = -1;
            JObject postBody = new JObject { new JProperty("DataFeedGuid", feedGuid) };
            if(includeReferenceFeeds) {
                postBody.Add(new JProperty("IsReferenceFeedsIncluded", true));
            }
            try {
                // The history id comes back as a scalar RequestedObject, which
                // REST_Handle_JSON_Response wraps as {"result":"<id>"}; for example 123 becomes
                // "123" and then 123.
                datafeedHistoryId = int.Parse(REST_Handle_JSON_Response(REST_Post_Sync((string)m_staticConfigVars["DataFeedExecutionPath"], postBody, false))[0]["result"].ToString());
            }
            catch (Exception ex) {
                throw ex;
            }
            return datafeedHistoryId;
        }
        #endregion

        #region Thread Management
        // Creates threads as threadList specifies until there are maxThreads running. Waits until all threads in the threadlist are complete before returning
        public void ThreadRunner(List<ArcherCustomThread> threadList, int MaxThreads)
        {
            // Index of the next thread to start; threads are started in list order.
            int currThread = 0;
            while (true)
            {
                // Running counts threads that report Running; the Complete count decides when to
                // stop. completedThreads and totalCompletedThreads only feed these counts.
                int runningThreads = 0; int totalRunningThreads = 0;
                int completedThreads = 0; int totalCompletedThreads = 0;
                foreach (ArcherCustomThread thread in threadList)
                {
                    if (thread.Running)
                        totalRunningThreads++;
                    else
                        totalCompletedThreads++;

                    if (thread.Complete)
                        completedThreads++;
                    else
                        runningThreads++;
                }

                // Ends once every thread reports Complete; an empty list returns immediately.
                if (runningThreads == 0)
                    break; // All threads are complete

                // At most one thread is started per pass, so with a 50 ms sleep, starting 100
                // threads takes at least 5 seconds even when slots are free.
                if (totalRunningThreads < MaxThreads && currThread < threadList.Count)
                {
                    threadList[currThread].Start();
                    currThread++;
                }

                // Polls every 50 ms; there is no overall timeout, so a thread that never reports
                // Complete keeps this loop running.
                Thread.Sleep(50);
            }
        }
        #endregion

        #region BulkDelete
        /// <summary>
        /// Deletes many records in one request and returns the successful result objects; any
        /// failure throws.
        /// </summary>
        public List<JObject> BulkDeleteContent(IList<int> contentIds)
        {
            // The id list is serialized as a JSON array, for example [1, 2, 3] with line breaks
            // from indented formatting.
            string content = JsonConvert.SerializeObject(contentIds, Newtonsoft.Json.Formatting.Indented);
            // Sent as a POST that the server is told to handle as DELETE, so the id array can
            // travel in the body.
            return REST_Handle_JSON_Response(REST_Post_Sync((string)m_staticConfigVars["BulkDeletePath"], content, true, "DELETE"));
        }
        #endregion
        #endregion Public Rest Calls
    }
}
