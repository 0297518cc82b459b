// Stand-in for UnityEngine.Networking.UnityWebRequest (Unity engine): http(s) runs on a worker
// thread through System.Net.Http; file:// URLs and plain paths are read from disk when sent.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    /// <summary>
    /// Only GET and asset-bundle construction and the members below are imitated: there is no
    /// Abort, SetRequestHeader or Post as Unity has. Sending a request twice throws, as in Unity,
    /// and responseCode stays 0 when no response arrived.
    /// </summary>
    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        Task task;
        readonly CancellationTokenSource cancel = new CancellationTokenSource();

        readonly string method;

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };
        }

        public string url { get; }
        /// <summary>Seconds; 0 waits without limit.</summary>
        public int timeout { get; set; }
        public CertificateHandler certificateHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public bool isNetworkError { get; private set; }
        public bool isHttpError { get { return responseCode >= 400; } }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (task != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its field cannot be altered");
            var op = new UnityWebRequestAsyncOperation();
            var down = downloadHandler;
            if (!IsHttp(url))
            {
                // Files are read at once, so frame-driven tests see them done on the next frame.
                try { var body = ReadFile(); down?.Receive(body, url); }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is UriFormatException)
                {
                    isNetworkError = true;
                    error = "Cannot connect to destination host";
                }
                task = Task.CompletedTask;
            }
            else task = Task.Run(async () =>
            {
                try { var body = await Http(); down?.Receive(body, url); }
                catch (Exception e)
                {
                    isNetworkError = true;
                    error = cancel.IsCancellationRequested ? "Request aborted"
                        : e is TaskCanceledException ? "Request timeout"
                        : e.GetBaseException() is AuthenticationException ? "Unable to complete SSL connection"
                        : e is HttpRequestException h && h.HttpRequestError == HttpRequestError.NameResolutionError ? "Cannot resolve destination host"
                        : "Cannot connect to destination host";
                }
            });
            op.doneCheck = () => task.IsCompleted;
            return op;
        }

        static bool IsHttp(string u)
        {
            return u.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || u.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        }

        byte[] ReadFile()
        {
            string path = url.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ? new Uri(url).LocalPath : url;
            if (!File.Exists(path)) throw new FileNotFoundException(path);
            return File.ReadAllBytes(path);
        }

        async Task<byte[]> Http()
        {
            var handler = new SocketsHttpHandler();
            var cert = certificateHandler;
            if (cert != null) handler.SslOptions.RemoteCertificateValidationCallback = (s, c, chain, errors) => c != null && cert.Validate(c.GetRawCertData());
            using (var client = new HttpClient(handler) { Timeout = timeout > 0 ? TimeSpan.FromSeconds(timeout) : Timeout.InfiniteTimeSpan })
            using (var msg = new HttpRequestMessage(new HttpMethod(method), url))
            {
                var up = uploadHandler;
                if (up?.data != null)
                {
                    msg.Content = new ByteArrayContent(up.data);
                    msg.Content.Headers.TryAddWithoutValidation("Content-Type", up.contentType ?? "application/octet-stream");
                }
                using (var resp = await client.SendAsync(msg, cancel.Token))
                {
                    var body = await resp.Content.ReadAsByteArrayAsync(cancel.Token);
                    responseCode = (long)resp.StatusCode;
                    if (responseCode >= 400) error = "HTTP/" + resp.Version.ToString(2) + " " + responseCode + " " + resp.ReasonPhrase;
                    return body;
                }
            }
        }

        /// <summary>
        /// Only cancels a request that is still running. Unity's Dispose also releases the native
        /// request and, by default, its download and upload handlers, which are left untouched
        /// here.
        /// </summary>
        public void Dispose()
        {
            if (task != null && !task.IsCompleted) cancel.Cancel();
        }

        public static byte[] GenerateBoundary()
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            var b = new byte[40];
            for (int i = 0; i < b.Length; i++) b[i] = (byte)chars[RandomNumberGenerator.GetInt32(chars.Length)];
            return b;
        }

        /// <summary>The parts, each "--boundary", headers, blank line, data; parts joined by CRLF. The caller adds the closing boundary.</summary>
        public static byte[] SerializeFormSections(List<IMultipartFormSection> multipartFormSections, byte[] boundary)
        {
            var ms = new MemoryStream();
            string b = Encoding.UTF8.GetString(boundary);
            foreach (var s in multipartFormSections)
            {
                var head = new StringBuilder(ms.Length > 0 ? "\r\n" : "");
                head.Append("--").Append(b).Append("\r\nContent-Disposition: form-data; name=\"").Append(s.sectionName).Append('"');
                if (s.fileName != null) head.Append("; filename=\"").Append(s.fileName).Append('"');
                head.Append("\r\n");
                if (s.contentType != null) head.Append("Content-Type: ").Append(s.contentType).Append("\r\n");
                head.Append("\r\n");
                var hb = Encoding.UTF8.GetBytes(head.ToString());
                ms.Write(hb, 0, hb.Length);
                var data = s.sectionData ?? new byte[0];
                ms.Write(data, 0, data.Length);
            }
            return ms.ToArray();
        }

        public static string EscapeURL(string s) { return WebUtility.UrlEncode(s); }
    }

    public static class UnityWebRequestAssetBundle
    {
        public static UnityWebRequest GetAssetBundle(string uri)
        {
            return new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerAssetBundle() };
        }
    }
}
