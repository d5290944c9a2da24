// Stand-in for the Godot engine (GodotSharp 4.4.1): HttpRequest sending real HTTP (System.Net.Http) to the address in
// env GODOT_HTTP_HOST (StandIn.HttpHost), keeping path, query, method, headers and body. RequestCompleted is raised on the
// main loop, in the frame after the request. With no host set, requests fail as they would offline.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Godot
{
    public partial class HttpRequest : Node
    {
        static readonly System.Net.Http.HttpClient s_client = new(new HttpClientHandler { AllowAutoRedirect = true }) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        static readonly List<HttpRequest> s_inFlight = new();
        Task<(long Result, long Code, string[] Headers, byte[] Body)> _task;
        CancellationTokenSource _cts;

        public event RequestCompletedEventHandler RequestCompleted;
        public HttpRequest() { }
        /// <summary>
        /// BodySizeLimit, MaxRedirects, DownloadFile, AcceptGzip and UseThreads are stored but
        /// never read in this stub; Godot applies them, for example saving the body to
        /// DownloadFile.
        /// </summary>
        public bool UseThreads { get; set; }
        public bool AcceptGzip { get; set; } = true;
        public int BodySizeLimit { get; set; } = -1;
        public int MaxRedirects { get; set; } = 8;
        public string DownloadFile { get; set; } = "";
        public double Timeout { get; set; }

        public Error Request(string url, ReadOnlySpan<string> customHeaders, HttpClient.Method method, string requestData) =>
            Request(url, customHeaders.ToArray(), method, requestData);
        public Error Request(string url, string[] customHeaders = null, HttpClient.Method method = HttpClient.Method.Get, string requestData = "") =>
            Send(url, customHeaders, method, requestData == null ? null : System.Text.Encoding.UTF8.GetBytes(requestData));
        public Error RequestRaw(string url, string[] customHeaders = null, HttpClient.Method method = HttpClient.Method.Get, byte[] requestDataRaw = null) =>
            Send(url, customHeaders, method, requestDataRaw);

        Error Send(string url, string[] headers, HttpClient.Method method, byte[] body)
        {
            if (!IsInsideTree()) { GD.PrintErr("ERROR: HTTPRequest must be in the tree to make requests."); return Error.Unconfigured; }
            if (_task != null) { GD.PrintErr("ERROR: HTTPRequest is processing a request. Wait for completion or cancel it before attempting a new one."); return Error.Busy; }
            if (string.IsNullOrEmpty(url) || !(url.StartsWith("http://") || url.StartsWith("https://"))) return Error.InvalidParameter;
            _cts = new CancellationTokenSource();
            var host = StandIn.HttpHost;
            var timeout = Timeout;
            var token = _cts.Token;
            _task = Task.Run(() => Run(url, host, headers ?? System.Array.Empty<string>(), method, body, timeout, token));
            lock (s_inFlight) s_inFlight.Add(this);
            return Error.Ok;
        }

        static async Task<(long, long, string[], byte[])> Run(string url, string host, string[] headers, HttpClient.Method method, byte[] body, double timeout, CancellationToken token)
        {
            if (string.IsNullOrEmpty(host)) return ((long)Result.CantResolve, 0, System.Array.Empty<string>(), System.Array.Empty<byte>());
            var u = new Uri(url);
            var target = new Uri(new Uri(host.TrimEnd('/') + "/"), u.PathAndQuery.TrimStart('/'));
            using var msg = new HttpRequestMessage(new System.Net.Http.HttpMethod(method.ToString().ToUpperInvariant()), target);
            if (body != null && (body.Length > 0 || method is HttpClient.Method.Post or HttpClient.Method.Put or HttpClient.Method.Patch)) msg.Content = new ByteArrayContent(body);
            msg.Headers.TryAddWithoutValidation("X-Original-Host", u.Authority);
            foreach (var h in headers)
            {
                int i = h.IndexOf(':'); if (i <= 0) continue;
                string name = h.Substring(0, i).Trim(), value = h.Substring(i + 1).Trim();
                if (!msg.Headers.TryAddWithoutValidation(name, value)) { msg.Content ??= new ByteArrayContent(System.Array.Empty<byte>()); msg.Content.Headers.Remove(name); msg.Content.Headers.TryAddWithoutValidation(name, value); }
            }
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
            if (timeout > 0) cts.CancelAfter(TimeSpan.FromSeconds(timeout));
            // Every request here is cut off after at most 30 seconds and then reports a timeout,
            // even when Timeout is 0, which in Godot disables the timeout.
            cts.CancelAfter(TimeSpan.FromSeconds(timeout > 0 ? Math.Min(timeout, 30) : 30));
            try
            {
                using var resp = await s_client.SendAsync(msg, cts.Token).ConfigureAwait(false);
                var bytes = await resp.Content.ReadAsByteArrayAsync(cts.Token).ConfigureAwait(false);
                var hs = resp.Headers.Concat(resp.Content.Headers).SelectMany(h => h.Value.Select(v => h.Key + ": " + v)).ToArray();
                return ((long)Result.Success, (long)(int)resp.StatusCode, hs, bytes);
            }
            catch (OperationCanceledException) { return ((long)Result.Timeout, 0, System.Array.Empty<string>(), System.Array.Empty<byte>()); }
            catch (HttpRequestException) { return ((long)Result.CantConnect, 0, System.Array.Empty<string>(), System.Array.Empty<byte>()); }
        }

        public void CancelRequest()
        {
            _cts?.Cancel();
            _task = null;
            lock (s_inFlight) s_inFlight.Remove(this);
        }
        public HttpClient.Status GetHttpClientStatus() => _task == null ? HttpClient.Status.Disconnected : HttpClient.Status.Requesting;
        /// <summary>
        /// Both return fixed values in this stub (-1 and 0), while Godot reports the response body
        /// size and the bytes received so far.
        /// </summary>
        public int GetBodySize() => -1;
        public int GetDownloadedBytes() => 0;

        /// <summary>Stand-in main loop step: waits for the requests sent so far and raises their RequestCompleted.</summary>
        internal static void WaitAndDeliver()
        {
            List<HttpRequest> list;
            lock (s_inFlight) { list = s_inFlight.ToList(); s_inFlight.Clear(); }
            foreach (var r in list)
            {
                var task = r._task;
                if (task == null) continue;
                try { task.Wait(TimeSpan.FromSeconds(35)); } catch { }
                r._task = null;
                if (!IsInstanceValid(r) || !task.IsCompletedSuccessfully) continue;
                var (res, code, headers, body) = task.Result;
                r.EmitSignal(SignalName.RequestCompleted, res, code, headers, body);
            }
        }
    }
}
