// Stand-in for UnityEngine.Networking.UnityWebRequest (UnityWebRequestModule): real HTTP through HttpClient; a file:// GET
// reads the local file, as Unity does (200 with its bytes, or a 404 ProtocolError when it cannot be read).
// SendWebRequest runs the request in the background; the returned operation's isDone turns true on its own when the
// response (or the failure) is in. Results as Unity reports them: Success below 400, ProtocolError from 400 with
// responseCode, ConnectionError with responseCode 0 when no response came (refused, DNS, TLS, timeout, Abort).
// A self-signed/untrusted server certificate is accepted only for localhost, 127.0.0.1 and ::1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    /// <summary>
    /// A request is set up through its properties and headers and can be sent only once.
    /// SendWebRequest either fails at once or hands the work to a background task, and that task
    /// ends by calling Finish, which stores the result, code and error under a lock and marks the
    /// operation done. For HTTP requests, Abort and the timeout both cancel the same token.
    /// </summary>
    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbPOST = "POST";
        public const string kHttpVerbPUT = "PUT";

        public enum Result
        {
            InProgress = 0,
            Success = 1,
            ConnectionError = 2,
            ProtocolError = 3,
            /// <summary>
            /// This stub never reports this value, whereas Unity uses it when a download handler
            /// fails to process the received data.
            /// </summary>
            DataProcessingError = 4,
        }

        static readonly HttpClient s_Client = CreateClient();

        readonly List<KeyValuePair<string, string>> m_Headers = new List<KeyValuePair<string, string>>();
        readonly object m_Lock = new object();
        CancellationTokenSource m_Cancel;
        UnityWebRequestAsyncOperation m_Operation;
        volatile bool m_Aborted;
        volatile bool m_Done;
        Result m_Result = Result.InProgress;
        long m_ResponseCode;
        string m_Error;

        public UnityWebRequest()
        {
            method = kHttpVerbGET;
        }

        public UnityWebRequest(string url) : this(url, kHttpVerbGET)
        {
        }

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public UnityWebRequest(Uri uri, string method)
        {
            this.url = uri?.AbsoluteUri;
            this.method = method;
        }

        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
            : this(url, method)
        {
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }

        public string url { get; set; }

        public string method { get; set; }

        public UploadHandler uploadHandler { get; set; }

        public DownloadHandler downloadHandler { get; set; }

        // Seconds; 0 = no timeout.
        public int timeout { get; set; }

        public Result result
        {
            get
            {
                lock (m_Lock) return m_Result;
            }
        }

        public long responseCode
        {
            get
            {
                lock (m_Lock) return m_ResponseCode;
            }
        }

        public string error
        {
            get
            {
                lock (m_Lock) return m_Error;
            }
        }

        public bool isDone => m_Done;

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);

        // Form-style escaping (space as '+'), as Unity's EscapeURL.
        public static string EscapeURL(string s) => s == null ? null : WebUtility.UrlEncode(s);

        public void SetRequestHeader(string name, string value)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Cannot set a request header with a null or empty name");
            if (m_Operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its request headers cannot be altered");
            m_Headers.RemoveAll(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase));
            m_Headers.Add(new KeyValuePair<string, string>(name, value ?? ""));
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_Operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; a request can be sent only once");
            m_Operation = new UnityWebRequestAsyncOperation(this);
            m_Cancel = new CancellationTokenSource();
            if (timeout > 0) m_Cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            if (Uri.TryCreate(url, UriKind.Absolute, out Uri file) && file.IsFile && method == kHttpVerbGET)
            {
                Task.Run(() => ReadFile(file.LocalPath));
                return m_Operation;
            }

            HttpRequestMessage message;
            try
            {
                message = BuildMessage();
            }
            catch (Exception e) when (e is UriFormatException || e is ArgumentException || e is FormatException || e is InvalidOperationException)
            {
                Finish(Result.ConnectionError, 0, "Cannot resolve destination host", null);
                return m_Operation;
            }

            CancellationToken token = m_Cancel.Token;
            Task.Run(() => Run(message, token));
            return m_Operation;
        }

        public void Abort()
        {
            if (m_Done || m_Cancel == null) return;
            m_Aborted = true;
            try
            {
                m_Cancel.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public void Dispose()
        {
            Abort();
            downloadHandler?.Dispose();
            uploadHandler?.Dispose();
        }

        HttpRequestMessage BuildMessage()
        {
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out Uri target) ||
                (target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps))
            {
                throw new UriFormatException("Not an http(s) URL: " + url);
            }

            HttpRequestMessage message = new HttpRequestMessage(new HttpMethod(string.IsNullOrEmpty(method) ? kHttpVerbGET : method), target);
            byte[] body = uploadHandler?.data;
            string contentType = null;
            foreach (KeyValuePair<string, string> header in m_Headers)
            {
                if (string.Equals(header.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                {
                    contentType = header.Value;
                }
                else if (header.Key.StartsWith("Content-", StringComparison.OrdinalIgnoreCase))
                {
                    if (body != null)
                    {
                        message.Content ??= new ByteArrayContent(body);
                        message.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }
                else
                {
                    message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }

            if (body != null)
            {
                message.Content ??= new ByteArrayContent(body);
                contentType ??= uploadHandler.contentType ?? "application/octet-stream";
                message.Content.Headers.Remove("Content-Type");
                message.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
            }
            return message;
        }

        async Task Run(HttpRequestMessage message, CancellationToken token)
        {
            try
            {
                using (message)
                using (HttpResponseMessage response = await s_Client.SendAsync(message, HttpCompletionOption.ResponseContentRead, token).ConfigureAwait(false))
                {
                    byte[] bytes = await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
                    long code = (long)response.StatusCode;
                    downloadHandler?.ReceiveData(bytes, response.Content.Headers.ContentType?.CharSet);
                    if (code >= 400)
                    {
                        Finish(Result.ProtocolError, code, "HTTP/" + response.Version.ToString(2) + " " + code + " " + response.ReasonPhrase, null);
                    }
                    else
                    {
                        Finish(Result.Success, code, null, null);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                Finish(Result.ConnectionError, 0, m_Aborted ? "Request aborted" : "Request timeout", null);
            }
            catch (HttpRequestException e)
            {
                bool tls = e.InnerException is System.Security.Authentication.AuthenticationException;
                Finish(Result.ConnectionError, 0, tls ? "Unable to complete SSL connection" : "Cannot connect to destination host", e);
            }
            catch (Exception e)
            {
                Finish(Result.ConnectionError, 0, "Cannot connect to destination host", e);
            }
        }

        void ReadFile(string path)
        {
            try
            {
                downloadHandler?.ReceiveData(File.ReadAllBytes(path), null);
                Finish(Result.Success, 200, null, null);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Finish(Result.ProtocolError, 404, "HTTP/1.1 404 Not Found", e);
            }
        }

        void Finish(Result outcome, long code, string message, Exception cause)
        {
            lock (m_Lock)
            {
                m_Result = outcome;
                m_ResponseCode = code;
                m_Error = message;
            }
            m_Done = true;
            m_Operation.MarkDone();
        }

        static HttpClient CreateClient()
        {
            HttpClientHandler handler = new HttpClientHandler
            {
                UseCookies = false,
                AllowAutoRedirect = true,
                ServerCertificateCustomValidationCallback = ValidateCertificate,
            };
            return new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        }

        // The platform's verdict, except that a local test server's own (self-signed) certificate is trusted.
        static bool ValidateCertificate(HttpRequestMessage message, X509Certificate2 certificate, X509Chain chain, SslPolicyErrors errors)
        {
            if (errors == SslPolicyErrors.None) return true;
            return IsLoopbackHost(message?.RequestUri);
        }

        internal static bool IsLoopbackHost(Uri uri)
        {
            if (uri == null) return false;
            string host = uri.Host.Trim('[', ']');
            return string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase) || host == "127.0.0.1" || host == "::1";
        }
    }
}
