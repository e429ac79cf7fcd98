/*
 * A small HTTP GET client around one HttpClient. Link sets the base URL and the timeout,
 * AddBasicAuthentication adds a Basic header to every request, and getString fetches
 * url?query and returns the body. After each request Answered, Status, Succeeded and
 * NoAnswerReason describe how it went; getString never throws.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class SOLNOTECHttp : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        public bool Answered { get; private set; }
        public int Status { get; private set; }
        public bool Succeeded { get; private set; }
        public string NoAnswerReason { get; private set; } = string.Empty;

        private readonly bool https;
        private readonly bool keepAlive;
        private readonly HttpClient client;
        private string url = string.Empty;
        private int timeoutSeconds = 30;
        private bool disposed;

        /// <param name="https">when true a base URL given as http:// is sent as https://.</param>
        /// <param name="keepAlive">when true the connection is kept open between requests.</param>
        public SOLNOTECHttp(bool https, bool keepAlive)
        {
            this.https = https;
            this.keepAlive = keepAlive;
            client = new HttpClient();
            // Each request carries its own timeout, so Link can set it after the client exists.
            client.Timeout = Timeout.InfiniteTimeSpan;
        }

        /// <summary>base URL, cut at the first separator when it holds one, and timeout in seconds.</summary>
        public void Link(string url, int timeoutSeconds, string separator)
        {
            onConsole?.Invoke($"[SOLNOTECHttp|Link] url = {url}, timeout = {timeoutSeconds}");
            string value = (url ?? string.Empty).Trim();
            if (!string.IsNullOrEmpty(separator))
            {
                int cut = value.IndexOf(separator, StringComparison.Ordinal);
                if (cut >= 0) { value = value.Substring(0, cut); }
            }
            if (https && value.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            {
                value = "https://" + value.Substring("http://".Length);
            }
            this.url = value;
            this.timeoutSeconds = (timeoutSeconds > 0) ? timeoutSeconds : 30;
        }

        public void AddBasicAuthentication(string username, string password)
        {
            onConsole?.Invoke($"[SOLNOTECHttp|AddBasicAuthentication] username = {username}");
            string pair = (username ?? string.Empty) + ":" + (password ?? string.Empty);
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(pair)));
        }

        /// <summary>GET url?query, tried up to attempts times while nothing answers; empty without an answer.</summary>
        public string getString(string query, int attempts)
        {
            // The query is not logged because it may carry the password.
            onConsole?.Invoke($"[SOLNOTECHttp|getString] url = {url}, attempts = {attempts}");
            string target = string.IsNullOrEmpty(query) ? url : url + "?" + query;
            int tries = Math.Max(1, attempts);
            for (int attempt = 1; attempt <= tries; attempt++)
            {
                string body = once(target);
                if (Answered)
                {
                    onConsole?.Invoke($"[SOLNOTECHttp|getString] status = {Status}, length = {body.Length}");
                    return body;
                }
                onConsole?.Invoke($"[SOLNOTECHttp|getString] attempt {attempt} of {tries}, no answer: {NoAnswerReason}");
                if (disposed) { break; }
            }
            return string.Empty;
        }

        public void Dispose()
        {
            onConsole?.Invoke("[SOLNOTECHttp|Dispose]");
            disposed = true;
            try { client.Dispose(); } catch (Exception) { }
        }

        private string once(string target)
        {
            Answered = false;
            Status = 0;
            Succeeded = false;
            NoAnswerReason = string.Empty;
            if (disposed)
            {
                NoAnswerReason = "disposed";
                return string.Empty;
            }
            using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds)))
            {
                try
                {
                    using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, target))
                    {
                        request.Headers.ConnectionClose = !keepAlive;
                        // Send reads the whole body before it returns, so the timeout covers it.
                        using (HttpResponseMessage response = client.Send(request, HttpCompletionOption.ResponseContentRead, timeout.Token))
                        {
                            Status = (int)response.StatusCode;
                            Answered = true;
                            Succeeded = response.IsSuccessStatusCode;
                            return response.Content.ReadAsStringAsync(timeout.Token).GetAwaiter().GetResult() ?? string.Empty;
                        }
                    }
                }
                catch (OperationCanceledException) when (timeout.IsCancellationRequested && !Answered)
                {
                    NoAnswerReason = "timeout";
                }
                catch (HttpRequestException ex) when (!Answered)
                {
                    // An unreachable server is the ordinary "no answer" case; the caller reports
                    // NoAnswerReason itself.
                    NoAnswerReason = ex.Message;
                }
                catch (Exception ex)
                {
                    if (!Answered) { NoAnswerReason = disposed ? "disposed" : ex.Message; }
                    // A request cut short by Dispose is not worth a report.
                    if (disposed) { return string.Empty; }
                    try { onException?.Invoke("[SOLNOTECHttp|getString]", ex); } catch (Exception) { }
                }
            }
            return string.Empty;
        }
    }
}
