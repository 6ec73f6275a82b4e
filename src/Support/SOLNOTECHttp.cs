/*
 * Wraps one HttpClient for the life of the object: Link sets the user agent, the timeout and the
 * default content type, and getString and postString build requests that all pass through send.
 * send resets Answered and NoAnswerReason at the start of each request, so both describe only the
 * latest call. A status outside 2xx, a failed connection, a timeout or any other exception all
 * come back as null and are told apart only by NoAnswerReason.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;

namespace SOLNOTEC.Support
{
    // An HTTP client kept open between requests. Headers and content types go out as the caller gives them,
    // unvalidated. A request that gets no answer returns null, with Answered false and NoAnswerReason set.
    public class SOLNOTECHttp : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        /// <summary>
        /// When false, each request asks the server to close the connection after it answers.
        /// </summary>
        readonly bool keepAlive;
        readonly HttpClient client;
        string userAgent = string.Empty;
        string contentType = string.Empty;

        public bool Answered { get; private set; }
        public string NoAnswerReason { get; private set; } = string.Empty;

        public SOLNOTECHttp(bool useCookies, bool keepAlive)
        {
            this.keepAlive = keepAlive;
            // With useCookies, the handler keeps the cookies from answers and sends them with
            // later requests through this client.
            client = new HttpClient(new HttpClientHandler { UseCookies = useCookies });
        }

        public void Link(string userAgent, int timeoutSeconds, string contentType)
        {
            this.userAgent = userAgent ?? string.Empty;
            this.contentType = contentType ?? string.Empty;
            // HttpClient lets Timeout change only before its first request, so Link belongs before
            // any get or post.
            client.Timeout = TimeSpan.FromSeconds(timeoutSeconds);
        }

        public void ClearDefaultHeaders() { client.DefaultRequestHeaders.Clear(); }

        public string getString(string url, int attempts)
        {
            // A request that gets no answer is sent again, up to attempts in all.
            string result = send(new HttpRequestMessage(HttpMethod.Get, url));
            // With attempts set to 3 and no answer, the loop resends twice, for three sends in
            // all; 0 or 1 still sends once. An answer with an error status also leaves Answered
            // false, so it is resent too.
            for (int attempt = 1; attempt < attempts && !Answered; attempt++)
                result = send(new HttpRequestMessage(HttpMethod.Get, url));
            return result;
        }

        // The headers stay on the client for the requests after this one, until ClearDefaultHeaders.
        public string postString(string url, string body, Dictionary<string, string> headers, string contentType)
        {
            // A null map adds nothing; each header replaces any earlier default of the same name.
            foreach (KeyValuePair<string, string> header in headers ?? new Dictionary<string, string>())
            {
                client.DefaultRequestHeaders.Remove(header.Key);
                client.DefaultRequestHeaders.TryAddWithoutValidation(header.Key, header.Value);
            }
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(body ?? string.Empty) };
            // StringContent brings its own text/plain type; removing it leaves the given type, or
            // Link's default when that is null, as the only one.
            request.Content.Headers.Remove("Content-Type");
            request.Content.Headers.TryAddWithoutValidation("Content-Type", contentType ?? this.contentType);
            return send(request);
        }

        string send(HttpRequestMessage request)
        {
            Answered = false;
            NoAnswerReason = string.Empty;
            try
            {
                // Disposing the request here also disposes its content.
                using (request)
                {
                    if (userAgent.Length > 0) request.Headers.TryAddWithoutValidation("User-Agent", userAgent);
                    request.Headers.ConnectionClose = !keepAlive;
                    onConsole?.Invoke("[HTTP] " + request.Method + " " + request.RequestUri);
                    // The synchronous Send blocks this thread until the answer arrives or the
                    // timeout ends it.
                    using (HttpResponseMessage response = client.Send(request))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            NoAnswerReason = "HTTP " + (int)response.StatusCode + " " + response.ReasonPhrase;
                            return null;
                        }
                        using (StreamReader reader = new StreamReader(response.Content.ReadAsStream()))
                        {
                            string text = reader.ReadToEnd();
                            Answered = true;
                            return text;
                        }
                    }
                }
            }
            catch (HttpRequestException e) { NoAnswerReason = "no connection: " + e.Message; }
            catch (OperationCanceledException) { NoAnswerReason = "timeout"; }
            catch (Exception e)
            {
                // Only exceptions other than a failed connection or a timeout reach onException;
                // those two just set the reason.
                NoAnswerReason = e.Message;
                onException?.Invoke("[HTTP] " + request.Method + " " + request.RequestUri, e);
            }
            return null;
        }

        public void Dispose() { client.Dispose(); }
    }
}
