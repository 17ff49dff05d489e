/*
 * Routes every HTTP call of the program through the shared httpClient. The public Get and Request
 * overloads log the call, then funnel into Send, which builds the message, maps failures to
 * WebException and hands back the response; Read turns that response into a string and disposes
 * it. SetProxySetting replaces both the client and the stored proxy, so requests use new settings
 * only after it has run. Downloads bypass the HttpClient and use a WebClient with the same stored
 * proxy.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace POPCORN
{
    /// <summary>
    /// HTTP transport of MyApiRequest: one HttpClient built from the proxy setting. POST bodies are
    /// form fields (multipart with the file as "file" when a file is sent). Network failures and
    /// non-success statuses reach the caller as WebException.
    /// </summary>
    public static class WebRequestResponse
    {
        /// <summary>
        /// Until SetProxySetting replaces it, this is a client with the default handler and the
        /// default 100-second timeout.
        /// </summary>
        public static HttpClient httpClient { get; private set; } = new HttpClient();
        /// <summary>
        /// Read only by DownloadWebReq; the HttpClient gets its proxy through the handler. It is
        /// null for mode 0 and before the first SetProxySetting, which gives downloads a direct
        /// connection.
        /// </summary>
        static IWebProxy proxy;

        /// <summary>
        /// From the saved settings; the stored password is encrypted.
        /// </summary>
        public static void SetProxySetting()
        {
            var s = Properties.Settings.Default;
            SetProxySetting(s.radioButtonUseProxy, s.textBoxProxyAddress, s.numericUpDownProxyPort, s.checkBoxUseProxyCert, s.textBoxProxyAccount, Global.Decrypt(s.textBoxProxyPassword));
        }

        /// <summary>
        /// mode 0: no proxy, 1: the system's proxy, 2: address:port, with account/password when
        /// useAuth.
        /// </summary>
        public static void SetProxySetting(int mode, string address, int port, bool useAuth, string account, string password)
        {
            // With UseProxy false, mode 0 also ignores any system proxy.
            var handler = new HttpClientHandler { UseProxy = mode != 0 };
            // Reset first, so switching from mode 2 to mode 0 leaves no old proxy behind for
            // downloads.
            proxy = null;
            if (mode == 2)
            {
                proxy = new WebProxy(address, port);
                if (useAuth)
                {
                    // Without useAuth, account and password are ignored and the proxy gets no
                    // credentials.
                    proxy.Credentials = new NetworkCredential(account, password);
                }
                handler.Proxy = proxy;
            }
            else if (mode == 1)
            {
                // Stored only for downloads; the handler keeps Proxy null, which together with
                // UseProxy true already means the system default proxy.
                proxy = WebRequest.GetSystemWebProxy();
            }
            // Long enough for large uploads and slow conversions.
            httpClient = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(30) };
        }

        public static string Get(string url)
        {
            return Request(url, new NameValueCollection(), "GET");
        }

        public static string Request(string url, NameValueCollection headers, string method)
        {
            return Request(url, headers, method, null);
        }

        public static string Request(string url, NameValueCollection headers, string method, Dictionary<string, string> form)
        {
            Global.Log.Info(method + ":" + url);
            return RequestWithoutLog(url, headers, method, form);
        }

        /// <summary>
        /// Upload: a multipart POST of the form fields and the file.
        /// </summary>
        public static string Request(string url, NameValueCollection headers, Dictionary<string, string> form, string filePath)
        {
            Global.Log.Info("POST:" + url + " FILE:" + filePath);
            return Read(Send(url, headers, "POST", form, filePath));
        }

        public static string RequestWithoutLog(string url, NameValueCollection headers, string method)
        {
            return RequestWithoutLog(url, headers, method, null);
        }

        /// <summary>
        /// A null form sends no body, as with Get.
        /// </summary>
        static string RequestWithoutLog(string url, NameValueCollection headers, string method, Dictionary<string, string> form)
        {
            return Read(Send(url, headers, method, form, null));
        }

        /// <summary>
        /// Behaves exactly like the upload overload, including its log line.
        /// </summary>
        public static string RequestForGemini(string url, NameValueCollection headers, Dictionary<string, string> form, string filePath)
        {
            return Request(url, headers, form, filePath);
        }

        /// <summary>
        /// POSTs the form and returns the reply; when the reply gives a "url" (a finished job),
        /// that file is downloaded to downloadPath.
        /// </summary>
        public static string Request2(string url, NameValueCollection headers, Dictionary<string, string> form, string downloadPath)
        {
            var reply = Request(url, headers, "POST", form);
            // The reply must parse as a JSON object, or JObject.Parse throws. A missing or empty
            // "url" skips the download, and the reply is still returned.
            var fileUrl = (string)JObject.Parse(reply)["url"];
            if (downloadPath != null && !string.IsNullOrEmpty(fileUrl))
            {
                // The download runs before the return, so a failed download throws and the caller
                // gets no reply.
                DownloadWebReq(fileUrl, downloadPath);
            }
            return reply;
        }

        public static Image RequestImage(string url, NameValueCollection headers, string method)
        {
            Global.Log.Info(method + ":" + url);
            using var response = Send(url, headers, method, null, null);
            // The MemoryStream is left open because an Image made by FromStream needs its stream
            // for as long as the image is used. Bytes that are not an image make FromStream throw
            // ArgumentException.
            return Image.FromStream(new MemoryStream(response.Content.ReadAsByteArrayAsync().Result));
        }

        public static void DownloadWebReq(string url, string filePath)
        {
            Global.Log.Info("DOWNLOAD:" + url);
            // WebClient uses the stored proxy, not the handler of httpClient, and the 30-minute
            // timeout does not apply to it.
            using var client = new WebClient { Proxy = proxy };
            client.DownloadFile(url, filePath);
        }

        static HttpResponseMessage Send(string url, NameValueCollection headers, string method, Dictionary<string, string> form, string filePath)
        {
            var message = new HttpRequestMessage(new HttpMethod(method), url);
            // Enumerating a NameValueCollection yields its keys, and a key added several times
            // gives its values joined by commas. Content headers such as Content-Type are refused
            // on request headers, so TryAddWithoutValidation drops them silently.
            foreach (string key in headers)
            {
                message.Headers.TryAddWithoutValidation(key, headers[key]);
            }
            if (filePath != null)
            {
                var content = new MultipartFormDataContent();
                foreach (var field in form)
                {
                    // StringContent rejects null, so null field values are sent as empty strings.
                    content.Add(new StringContent(field.Value ?? ""), field.Key);
                }
                // The file stream belongs to the content and is closed with it in the finally
                // below, whether or not the send succeeds.
                content.Add(new StreamContent(File.OpenRead(filePath)), "file", Path.GetFileName(filePath));
                message.Content = content;
            }
            else if (form != null)
            {
                // Without a file, the fields go as application/x-www-form-urlencoded; with neither
                // a file nor a form, the request has no body.
                message.Content = new FormUrlEncodedContent(form);
            }
            HttpResponseMessage response;
            try
            {
                // A blocking send; with the default completion option, the whole body is buffered
                // before it returns.
                response = httpClient.Send(message);
            }
            catch (HttpRequestException e)
            {
                throw new WebException(e.Message, e, WebExceptionStatus.ConnectFailure, null);
            }
            catch (TaskCanceledException e)
            {
                // HttpClient reports its Timeout as TaskCanceledException, so a request running
                // past 30 minutes (or 100 seconds before SetProxySetting) ends here as a Timeout.
                throw new WebException(e.Message, e, WebExceptionStatus.Timeout, null);
            }
            finally
            {
                // Runs on success and on failure alike, releasing the request body and any upload
                // file it holds open.
                message.Content?.Dispose();
            }
            // A non-2xx reply such as 404 throws "ResponseCode: 404 Not Found" with ProtocolError,
            // and its body is never read.
            if (!response.IsSuccessStatusCode)
            {
                response.Dispose();
                throw new WebException("ResponseCode: " + (int)response.StatusCode + " " + response.ReasonPhrase, WebExceptionStatus.ProtocolError);
            }
            return response;
        }

        static string Read(HttpResponseMessage response)
        {
            using (response)
            {
                // Blocks until the body is read; the using block disposes the response even if
                // reading throws.
                return response.Content.ReadAsStringAsync().Result;
            }
        }
    }
}
