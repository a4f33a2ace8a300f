// A stand-in of the Unity engine for running the game here (not Unity itself): web requests done
// for real over HTTP with HttpClient.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UploadHandler : IDisposable
    {
        internal byte[] payload;
        public byte[] data => payload;
        public string contentType { get; set; }
        public void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { payload = data; }
    }

    public class DownloadHandler : IDisposable
    {
        internal byte[] received;
        public byte[] data => received;
        public string text => received != null ? Encoding.UTF8.GetString(received) : null;
        public bool isDone { get; internal set; }
        public void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        public const string kHttpVerbGET = "GET";
        static readonly HttpClient client = new HttpClient(new SocketsHttpHandler { UseCookies = false }) { Timeout = Timeout.InfiniteTimeSpan };
        readonly Dictionary<string, string> headers = new Dictionary<string, string>();
        Dictionary<string, string> responseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        volatile bool finished;
        CancellationTokenSource cancel;
        static readonly List<Task> inFlight = new List<Task>();

        /// <summary>The stand-in's network answers within a frame: the player loop waits here for the requests sent
        /// before it, so what a run shows doesn't hang on the machine's load.</summary>
        internal static void AwaitInFlight()
        {
            Task[] sent;
            lock (inFlight) { sent = inFlight.ToArray(); inFlight.Clear(); }
            // Unity never holds its player loop for a web request, so a request there may finish
            // frames later. Here each frame blocks until every request sent since the last wait
            // has finished, or until 30 seconds pass.
            if (sent.Length > 0) Task.WaitAll(sent, TimeSpan.FromSeconds(30));
        }

        public UnityWebRequest() { }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public string url { get; set; }
        public string method { get; set; } = kHttpVerbGET;
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public bool disposeUploadHandlerOnDispose { get; set; } = true;
        /// <summary>Seconds; 0 waits without end.</summary>
        public int timeout { get; set; }
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public Result result { get; private set; } = Result.InProgress;

        public void SetRequestHeader(string name, string value) { headers[name] = value; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation { webRequest = this };
            op.doneCheck = () => finished;
            cancel = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
            Task sending = Task.Run(() => Send(cancel.Token));
            lock (inFlight) inFlight.Add(sending);
            return op;
        }

        async Task Send(CancellationToken token)
        {
            try
            {
                using (var msg = new HttpRequestMessage(new HttpMethod(method), url))
                {
                    if (uploadHandler?.data != null)
                    {
                        msg.Content = new ByteArrayContent(uploadHandler.data);
                        string type = headers.TryGetValue("Content-Type", out var ct) ? ct : uploadHandler.contentType ?? "application/octet-stream";
                        msg.Content.Headers.TryAddWithoutValidation("Content-Type", type);
                    }
                    foreach (var h in headers)
                        if (!h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) msg.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    using (var response = await client.SendAsync(msg, token).ConfigureAwait(false))
                    {
                        var body = await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
                        responseCode = (long)response.StatusCode;
                        foreach (var h in response.Headers.Concat(response.Content.Headers)) responseHeaders[h.Key] = string.Join(", ", h.Value);
                        if (downloadHandler != null) { downloadHandler.received = body; downloadHandler.isDone = true; }
                        if (responseCode >= 400) { result = Result.ProtocolError; error = "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase; }
                        else result = Result.Success;
                    }
                }
            }
            catch (OperationCanceledException) { result = Result.ConnectionError; error = "Request timeout"; }
            catch (Exception e) { result = Result.ConnectionError; error = e is HttpRequestException h && h.InnerException != null ? h.InnerException.Message : e.Message; }
            finally { finished = true; }
        }

        public void Dispose()
        {
            cancel?.Dispose();
            if (disposeDownloadHandlerOnDispose) downloadHandler?.Dispose();
            if (disposeUploadHandlerOnDispose) uploadHandler?.Dispose();
        }
    }
}
