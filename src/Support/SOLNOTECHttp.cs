using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace SOLNOTEC.Support
{
    // What came of the last request: no answer, a 2xx, another status, or an answer asking to come back later
    public enum HttpOutcome { NoAnswer, Succeeded, Failed, Later }

    /// <summary>
    /// Synchronous HTTP client: each call waits for its answer, bounded by the timeout Link sets, and
    /// leaves what came of it in Answered, Succeeded, Status, Outcome and NoAnswerReason.
    /// </summary>
    public class SOLNOTECHttp : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        public bool Answered { get; private set; }
        public bool Succeeded { get; private set; }
        public int Status { get; private set; }
        public HttpOutcome Outcome { get; private set; } = HttpOutcome.NoAnswer;
        public string NoAnswerReason { get; private set; } = string.Empty;

        bool myRedirects, myKeepAlive;
        HttpClient myClient;
        Uri myAddress;
        string myRoot = "/";
        Dictionary<string, string> myHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // redirects: 3xx answers are followed; keepAlive: the connection stays open between requests
        public SOLNOTECHttp(bool redirects, bool keepAlive)
        {
            myRedirects = redirects; myKeepAlive = keepAlive;
        }

        public void Dispose()
        {
            onConsole?.Invoke("SOLNOTECHttp.Dispose");
            myClient?.Dispose(); myClient = null;
        }

        // address: scheme, host and port; timeout: seconds each request may take; root: the path getString's paths lie under.
        // False when address is no absolute URL.
        public bool Link(string address, int timeout, string root)
        {
            onConsole?.Invoke($"SOLNOTECHttp.Link(\"{address}\", {timeout}, \"{root}\")");
            myClient?.Dispose(); myClient = null;
            if (!Uri.TryCreate(address, UriKind.Absolute, out myAddress)) return false;
            myRoot = root;
            myClient = new HttpClient(new HttpClientHandler { AllowAutoRedirect = myRedirects }) { Timeout = TimeSpan.FromSeconds(timeout) };
            return true;
        }

        // Sent with every request. A second call for the same name replaces its value.
        public void AddDefaultHeader(string name, string value)
        {
            myHeaders[name] = value;
        }

        // GET, tried up to attempts times while no answer comes back
        public string getString(string path, int attempts)
        {
            string reply;
            int tried = 0;
            do reply = send(path, "GET", null, null, null, myRoot);
            while (!Answered && ++tried < attempts);
            return reply;
        }

        // contentType null sends JSON
        public string postString(string path, string body, string contentType, string root)
        {
            return send(path, "POST", body, contentType, null, root);
        }

        // headers are sent on this request only, over any default header of the same name
        public string sendString(string path, string method, string body, Dictionary<string, string> headers, string root)
        {
            return send(path, method, body, null, headers, root);
        }

        // The reply's body, or null when no answer came back
        string send(string path, string method, string body, string contentType, Dictionary<string, string> headers, string root)
        {
            onConsole?.Invoke($"SOLNOTECHttp.send - {method} {path}");
            Answered = Succeeded = false; Status = 0; Outcome = HttpOutcome.NoAnswer; NoAnswerReason = string.Empty;
            if (myClient == null) { NoAnswerReason = "not linked"; return null; }
            try
            {
                using (HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), new Uri(myAddress, (root ?? string.Empty).TrimEnd('/') + "/" + path.TrimStart('/'))))
                {
                    request.Headers.ConnectionClose = !myKeepAlive;
                    foreach (KeyValuePair<string, string> h in myHeaders) request.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    if (headers != null) foreach (KeyValuePair<string, string> h in headers) { request.Headers.Remove(h.Key); request.Headers.TryAddWithoutValidation(h.Key, h.Value); }
                    if (body != null) request.Content = new StringContent(body, Encoding.UTF8, contentType ?? "application/json");
                    using (HttpResponseMessage response = myClient.SendAsync(request).ConfigureAwait(false).GetAwaiter().GetResult())
                    {
                        string reply = response.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                        Answered = true;
                        Status = (int)response.StatusCode;
                        Succeeded = Status >= 200 && Status < 300;
                        Outcome = Succeeded ? HttpOutcome.Succeeded : Status == 429 || Status == 503 ? HttpOutcome.Later : HttpOutcome.Failed;
                        return reply;
                    }
                }
            }
            catch (TaskCanceledException) { NoAnswerReason = "timed out"; }
            catch (HttpRequestException e) { NoAnswerReason = (e.InnerException ?? e).Message; }
            catch (Exception e) { NoAnswerReason = e.Message; onException?.Invoke("SOLNOTECHttp.send", e); }
            onConsole?.Invoke($"SOLNOTECHttp.send - no answer ({NoAnswerReason})");
            return null;
        }
    }
}
