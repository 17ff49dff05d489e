/*
 * Wraps the calls this client makes to one JSON web API. Each public method sets the Request kind
 * on the instance, and for per-item endpoints also Guid; RelUrl and Method then derive the path
 * under the static ApiAddr and the HTTP verb from that state. Payloads are serialized to JSON and
 * sent as one "content" field, and GetHeaders signs that same string, together with the path and
 * verb, using HMAC-SHA256 keyed by the hex-decoded Auth.ApiKey. Most responses are deserialized
 * into MyResponse subclasses and passed through CheckJsonResult, which turns nonzero result codes
 * into exceptions. Long-running jobs return an id, and later calls put an id into Guid to fetch
 * status or results, some by polling.
 */
using System.Collections.Generic;
using System.Text;
using System.Drawing;
using System.Net;
using System.Security.Cryptography;
using System.Net.Http;
using System.Threading.Tasks;
using System.Net.Http.Headers;
using System.Linq;
using System;
using System.Collections.Specialized;
using Newtonsoft.Json;
using System.Threading;
using System.IO;
using System.Security.Authentication;

namespace POPCORN
{
    //サーバーサイドとのデータの送受信を担当
    class MyApiRequest
    {
        static Encoding ServerSideEncoding = System.Text.Encoding.UTF8;

        /// <summary>
        /// Each member picks a path in RelUrl and a verb in Method. A new member needs a case in
        /// both switches: without one, RelUrl yields only "/api/" and Method throws.
        /// </summary>
        public enum Requests
        {
            AppInfo,
            Auth,
            Sessions,
            Logout,
            GetMaterials,
            GetMaterial,
            CreateMaterial,
            PutMaterial,
            DeleteMaterial,

            GetMaterialFile,
            SaveMaterialFile,
            DeleteMaterialFiles,

            TextToSpeech,
            Translate,

            UploadDocumentTranslation,
            GetDocumentTranslationStatus,
            DownloadDocumentTranslation,
            GetQRImage,
            PPtoHTML,

            UploadFileToCloud,
            UploadSoundForGemini,
            DownloadFileFromCloud,
            SendFunctionUsage,
            RealTimeSTTStart,
            RealTimeSTTUsage,
            GetAzureKeyAndRegion,
            SendSpeechUsage,

            UploadPopcornVideo,
            GetVideos,
            GetVideoQRImage,
            UploadPopcornVtt,
            DictionaryConvert,
            UploadHtmlSlide,
            GetHtmlSlides,
            GetHtmlSlideQRImage,

            SummarizeText,
            ProofreadText,
            GetBackProcessText,
            TranslationEnd,
            MultiTranslation,
            UploadImageToText,
            BulletPoints, PickQAndA, MakeQAndA,
            MakeQuiz,
            UploadPdfToText,
            UploadPdfImageToText, StatusPdfImageResult,
        }

        /// <summary>
        /// Holds the operation currently being prepared. Until a method assigns it, it holds the
        /// enum's first member, AppInfo. Url, Method and the signature all read it lazily, so it
        /// must be set before any of them is read.
        /// </summary>
        public Requests Request { get; private set; }
        /// <summary>
        /// Per-item id that RelUrl splices into paths such as materials/{Guid}. It is never
        /// cleared, so a path that uses it must always be preceded by an assignment in the same
        /// call; otherwise the id from an earlier call is sent.
        /// </summary>
        public string Guid { get; private set; }
        /// <summary>
        /// Joins the shared base address and the relative path without doubling the slash: an
        /// ApiAddr of "x/" with "/api/info" gives "x/api/info", and an ApiAddr of "x" gives the
        /// same. ApiAddr must be set before this is read.
        /// </summary>
        public string Url { get { return ApiAddr + (ApiAddr.EndsWith("/") ? RelUrl.TrimStart('/') : RelUrl); } }
        /// <summary>
        /// Static, so every instance sends to the same base address.
        /// </summary>
        public static string ApiAddr { get; set; }
        
        /// <summary>
        /// Every path starts with "/api/" and gets the fragment chosen by Request. For example,
        /// GetDocumentTranslationStatus with Guid "abc" gives
        /// "/api/translations/abc/document_status". This exact string, not the full Url, goes into
        /// the signed data, so the server must derive the same relative path.
        /// </summary>
        public string RelUrl
        {
            get
            {
                
                string result = @"/api/";
                // There is no default branch, so an enum value without a case leaves the path as
                // "/api/".
                switch (Request)
                {
                    case Requests.AppInfo:
                        result += "info";
                        break;
                    case Requests.Auth:
                        result += "login";
                        break;
                    case Requests.Sessions:
                        result += "sessions";
                        break;
                    case Requests.Logout:
                        result += "logout";
                        break;

                    case Requests.GetMaterials:
                        result += "materials";
                        break;
                    case Requests.GetMaterial:
                        // GetMaterial, PutMaterial and DeleteMaterial share one path and differ
                        // only by the verb returned from Method.
                        result += "materials" + "/" + Guid;
                        break;
                    case Requests.CreateMaterial:
                        result += "materials";
                        break;
                    case Requests.PutMaterial:
                        result += "materials" + "/" + Guid;
                        break;
                    case Requests.DeleteMaterial:
                        result += "materials" + "/" + Guid;
                        break;

                    case Requests.GetMaterialFile:
                        result += "material_files" + "/" + Guid;
                        break;
                    case Requests.SaveMaterialFile:
                        result += "material_files";
                        break;
                    case Requests.DeleteMaterialFiles:
                        // The bulk delete has its own sub-path and is sent as POST rather than
                        // DELETE, as the Method switch shows.
                        result += "material_files/" + "delete_bulk";
                        break;

                    case Requests.TextToSpeech:
                        result += "voices/speech";
                        break;
                    case Requests.Translate:
                        result += "translations/text";
                        break;
                    
                    case Requests.UploadDocumentTranslation:
                        result += "translations/document_upload";
                        break;
                    case Requests.UploadFileToCloud:
                        result += "speech_to_texts/upload";
                        break;
                    case Requests.UploadSoundForGemini:
                        result += "speech_to_texts/upload_for_gemini";
                        break;
                    case Requests.GetDocumentTranslationStatus:
                        result += "translations" + "/" + Guid + "/" + "document_status";
                        break;
                    case Requests.DownloadDocumentTranslation:
                        result += "translations" + "/" + Guid + "/" + "document_download";
                        break;
                    case Requests.DownloadFileFromCloud:
                        result += "speech_to_texts" + "/" + Guid + "/" + "result";
                        break;
                    case Requests.GetQRImage:
                        result += "materials/" + Guid + "/qr_image";
                        break;
                    case Requests.PPtoHTML:
                        result += "conversions/pptx_to_html5";
                        break;
                    case Requests.SendFunctionUsage:
                        result += "function_usages/used";
                        break;
                    case Requests.RealTimeSTTStart:
                        result += "speech_to_texts/realtime_start";
                        break;
                    case Requests.RealTimeSTTUsage:
                        result += "speech_to_texts/realtime_usage";
                        break;
                    case Requests.GetAzureKeyAndRegion:
                        result += "speech_to_texts/azure_key";
                        break;
                    case Requests.SendSpeechUsage:
                        result += "speech_to_texts/azure_speech_usage";
                        break;
                    case Requests.UploadPopcornVideo:
                        result += "videos/upload";
                        break;
                    case Requests.GetVideos:
                        result += "videos";
                        break;
                    case Requests.GetVideoQRImage:
                        result += "videos" + "/" + Guid + "/qr_image";
                        break;
                    case Requests.UploadPopcornVtt:
                        result += "videos" + "/" + Guid + "/video_texts/upload";
                        break;
                    case Requests.DictionaryConvert:
                        result += "speech_to_texts/dict_convert";
                        break;
                    case Requests.UploadHtmlSlide:
                        result += "html_slides" + "/" + Guid;
                        break;
                    case Requests.GetHtmlSlides:
                        result += "html_slides";
                        break;
                    case Requests.GetHtmlSlideQRImage:
                        result += "html_slides" + "/" + Guid + "/qr_image";
                        break;
                    case Requests.SummarizeText:
                        result += "ai_texts/summarize";
                        break;
                    case Requests.ProofreadText:
                        result += "ai_texts/proofread";
                        break;
                    case Requests.GetBackProcessText:
                        result += "background_texts/" + Guid;
                        break;
                    case Requests.TranslationEnd:
                        result += "translations/document_end";
                        break;
                    case Requests.MultiTranslation:
                        result += "translations/ai_multi";
                        break;
                    case Requests.UploadImageToText:
                        result += "image_to_texts/upload";
                        break;
                    case Requests.BulletPoints:
                        result += "ai_texts/bullet_points";
                        break;
                    case Requests.PickQAndA:
                        result += "ai_texts/pick_q_and_a";
                        break;
                    case Requests.MakeQAndA:
                        result += "ai_texts/make_q_and_a";
                        break;
                    case Requests.MakeQuiz:
                        result += "ai_texts/make_quiz";
                        break;
                    case Requests.UploadPdfToText:
                        result += "pdf_to_texts/convert";
                        break;
                    case Requests.UploadPdfImageToText:
                        result += "pdf_to_texts/image_convert";
                        break;
                    case Requests.StatusPdfImageResult:
                        result += "pdf_to_texts/image_status/" + Guid;
                        break;
                }
                return result;
            }
        }
        /// <summary>
        /// Returns the HTTP verb for the current Request. It is part of the signed string as well
        /// as the request line, so changing a verb here also changes every signature for that
        /// operation.
        /// </summary>
        public string Method
        {
            get
            {
                switch (Request)
                {
                    case Requests.AppInfo:
                        return "GET";
                    case Requests.Auth:
                        return "POST";
                    case Requests.Sessions:
                        return "POST";
                    case Requests.Logout:
                        return "POST";

                    case Requests.GetMaterials:
                        return "GET";
                    case Requests.GetMaterial:
                        return "GET";
                    case Requests.CreateMaterial:
                        return "POST";
                    case Requests.PutMaterial:
                        return "PUT";
                    case Requests.DeleteMaterial:
                        return "DELETE";

                    case Requests.GetMaterialFile:
                        return "GET";
                    case Requests.SaveMaterialFile:
                        return "POST";
                    case Requests.DeleteMaterialFiles:
                        return "POST";

                    case Requests.TextToSpeech:
                        return "POST";
                    case Requests.Translate:
                        return "POST";
                    
                    case Requests.UploadDocumentTranslation:
                        return "POST";
                    case Requests.UploadFileToCloud:
                        return "POST";
                    case Requests.UploadSoundForGemini:
                        return "POST";
                    case Requests.GetDocumentTranslationStatus:
                        return "GET";
                    case Requests.DownloadDocumentTranslation:
                        return "GET";
                    case Requests.DownloadFileFromCloud:
                        return "GET";
                    case Requests.GetQRImage:
                        return "GET";
                    case Requests.PPtoHTML:
                        return "POST";
                    case Requests.SendFunctionUsage:
                        return "POST";
                    case Requests.RealTimeSTTStart:
                        return "POST";
                    case Requests.RealTimeSTTUsage:
                        return "POST";
                    case Requests.GetAzureKeyAndRegion:
                        return "GET";
                    case Requests.SendSpeechUsage:
                        return "POST";
                    case Requests.UploadPopcornVideo:
                        return "POST";
                    case Requests.GetVideos:
                        return "GET";
                    case Requests.GetVideoQRImage:
                        return "GET";
                    case Requests.UploadPopcornVtt:
                        return "POST";
                    case Requests.DictionaryConvert:
                        return "POST";
                    case Requests.UploadHtmlSlide:
                        return "POST";
                    case Requests.GetHtmlSlides:
                        return "GET";
                    case Requests.GetHtmlSlideQRImage:
                        return "GET";
                    case Requests.SummarizeText:
                        return "POST";
                    case Requests.ProofreadText:
                        return "POST";
                    case Requests.GetBackProcessText:
                        return "GET";
                    case Requests.TranslationEnd:
                        return "POST";
                    case Requests.MultiTranslation:
                        return "POST";
                    case Requests.UploadImageToText:
                        return "POST";
                    case Requests.BulletPoints:
                        return "POST";
                    case Requests.PickQAndA:
                        return "POST";
                    case Requests.MakeQAndA:
                        return "POST";
                    case Requests.MakeQuiz:
                        return "POST";
                    case Requests.UploadPdfToText:
                        return "POST";
                    case Requests.UploadPdfImageToText:
                        return "POST";
                    case Requests.StatusPdfImageResult:
                        return "GET";
                    // Every declared enum member has a case above, so only a value cast from
                    // outside the enum reaches this branch.
                    default:
                        throw new Exception(Properties.Resources.CommonMethodError);
                }
            }
        }

        /// <summary>
        /// Builds the authentication headers. They are added only when Auth.ApiKey is not null;
        /// with a null key the request goes out with no headers from here. The content argument
        /// must be exactly the JSON string sent as the "content" field, or the signature will not
        /// match the body.
        /// </summary>
        NameValueCollection GetHeaders(string content="")
        {
            //認証情報をヘッダーに追加する
            var headers = new NameValueCollection();
            
            // A null check only: an empty key still produces the three headers.
            if (Auth.ApiKey != null)
            {
                headers.Add("CompanyCode", Auth.CompanyCode);
                headers.Add("LoginName", Auth.LoginName);
                headers.Add("ClientKeySignature", GetSignature(content));
            }

            return headers;
        }
        
        /// <summary>
        /// Signs the request so the server can rebuild the same digest from what it received and
        /// detect changed data. The key is the API key decoded from hex; the message is RelUrl +
        /// Method + content, UTF-8 encoded.
        /// </summary>
        string GetSignature(string content = "")
        {
            //同じ内容をもとに署名を作り、サーバー側に改竄が起きていないかを判断してもらう
            byte[] key = GetHashFromString(Auth.ApiKey);
            // The parts are concatenated with no separator. For example, a login call with content
            // "{}" signs "/api/loginPOST{}". A GET passes "" as content, so only the path and verb
            // are signed.
            byte[] data = Encoding.UTF8.GetBytes(RelUrl + Method + content);

            using (var hmac = new HMACSHA256(key))
            {
                byte[] hash = hmac.ComputeHash(data);
                // HMAC-SHA256 gives 32 bytes, so the header value is 64 lowercase hex characters.
                return GetStringFromHash(hash).ToLower();
            }
        }

        /// <summary>
        /// Renders each byte as two uppercase hex digits, so 10 becomes "0A" and 255 becomes "FF".
        /// The result is always twice the array length; GetSignature lowercases it.
        /// </summary>
        static string GetStringFromHash(byte[] hash)
        {
            var result = new StringBuilder();

            for (int i = 0; i < hash.Length; i++)
            {
                result.Append(hash[i].ToString("X2"));
            }

            return result.ToString();
        }

        /// <summary>
        /// Decodes a hex string into bytes two characters at a time: "0aFF" gives {0x0A, 0xFF}. The
        /// input must have even length; with an odd length the last Substring asks for two
        /// characters where only one remains and throws. An empty string gives an empty array.
        /// </summary>
        static byte[] GetHashFromString(string input)
        {
            // Integer division sizes the array, so an even length n yields n/2 bytes.
            byte[] binary = new byte[input.Length / 2];
            int i = 0;

            for (int j = 0; j < input.Length; j += 2)
            {
                // Convert.ToByte with base 16 accepts both upper- and lowercase digits and throws
                // FormatException on any non-hex pair.
                string s = input.Substring(j, 2);
                binary[i] = System.Convert.ToByte(s, 16);
                i += 1;
            }

            return binary;
        }

        /// <summary>
        /// Logs the response and maps the server's result code to an exception type: 0 passes, the
        /// listed authentication codes raise AuthenticationException, 2000 and 2010 raise
        /// FileNotFoundException, 1020 raises a generic input-value error, and 3000 raises
        /// WebException. ErrorMessage must not be null here because Contains is called on it;
        /// Get&lt;T&gt; replaces a null message with "" for that reason.
        /// </summary>
        static void CheckJsonResult(MyResponse myResponse)
        {
            Global.Log.Info(myResponse.ToString());
            Global.Log.Info(myResponse.ErrorMessage);

            // Clears the stored API key whenever the error text contains the Japanese word for
            // "session". This check runs before the code is examined, so it applies even to a
            // response with code 0.
            if (myResponse.ErrorMessage.Contains("セッション"))
            {
                Auth.ApiKey = "";
            }
            // The codes in this switch are not in numeric order; 1020 sits below 2010 but is
            // matched by value, so order here has no effect.
            switch (myResponse.ResultCode)
            {
                case 0:
                    //成功
                    break;
                case 1000:
                    //認証エラー
                    throw new AuthenticationException(myResponse.ErrorMessage);
                case 1001:
                    throw new AuthenticationException(myResponse.ErrorMessage);
                case 1003:
                    throw new AuthenticationException(myResponse.ErrorMessage);
                case 1008:
                    throw new AuthenticationException(myResponse.ErrorMessage);
                case 1010:
                    throw new AuthenticationException(myResponse.ErrorMessage);
                case 1030:
                    throw new AuthenticationException(myResponse.ErrorMessage);
                case 2000:
                    throw new FileNotFoundException(myResponse.ErrorMessage);
                case 2010:
                    throw new FileNotFoundException(myResponse.ErrorMessage);
                case 1020:
                    throw new Exception(Properties.Resources.CommonInputValueError);
                // Only code 3000 is mapped to WebException; its message carries the code rather
                // than the server's text.
                case 3000:
                    throw new WebException("ResponseCode: " + myResponse.ResultCode.ToString());
                default:
                    break;
            }
            
            // Catches every nonzero code the switch let through, so for example 1500 raises a
            // plain Exception carrying the server's ErrorMessage. Only 0 returns normally.
            if (myResponse.ResultCode != 0)
            {
                throw new Exception(myResponse.ErrorMessage);
            }
        }

        /// <summary>
        /// Sends the login data as a JSON object wrapped in the "content" field and returns the
        /// parsed response. Request is set first because SendAndLoad builds the URL and signature
        /// from it.
        /// </summary>
        public AuthResponse TryAuth(Dictionary<string, string> sendData)
        {
            Request = Requests.Auth;
            var jsonObj = JsonConvert.SerializeObject(sendData);
            // The same JSON string is both the form value and the signed content, which is what
            // lets the server check the signature.
            var send = new Dictionary<string, string>() { { "content", jsonObj } };

            // Any nonzero result code surfaces as an exception from CheckJsonResult instead of a
            // returned AuthResponse.
            AuthResponse authResponse = SendAndLoad<AuthResponse>(send);

            return authResponse;
        }

        /// <summary>
        /// Same wrapping and signing as TryAuth, but posted to the sessions path and parsed as a
        /// SessionResponse.
        /// </summary>
        public SessionResponse Sessions(Dictionary<string, string> sendData)
        {
            Request = Requests.Sessions;
            var jsonObj = JsonConvert.SerializeObject(sendData);
            var send = new Dictionary<string, string>() { { "content", jsonObj } };

            SessionResponse sessionResponse = SendAndLoad<SessionResponse>(send);

            return sessionResponse;
        }

        /// <summary>
        /// Posts a logout with a fixed one-entry JSON object as content; the signature covers that
        /// text. The response is only checked for errors, and nothing is returned.
        /// </summary>
        public void Logout()
        {
            Request = Requests.Logout;
            var content = new Dictionary<string, string>() { { "a", "b" } };
            var jsonObj = JsonConvert.SerializeObject(content);
            var send = new Dictionary<string, string>() { { "content", jsonObj } };

            SendAndLoad<MyResponse>(send);
        }

        /// <summary>
        /// Posts a signed body and checks the result code without returning anything. sendParam
        /// must contain "content": the indexer throws KeyNotFoundException otherwise, unlike
        /// SendAndLoad, which signs "" when the key is absent. TranslationEnd, SendApplicationUsage
        /// and RealTimeSTTEnd all route through here.
        /// </summary>
        void SendFunctionUsage(Dictionary<string, string> sendParam)
        {
            //リクエストを送信して応答を受け取る
            MyResponse myResponse = JsonConvert.DeserializeObject<MyResponse>(WebRequestResponse.Request(Url, GetHeaders(sendParam["content"]), Method, sendParam));
            CheckJsonResult(myResponse);
        }

        /// <summary>
        /// Fetches the speech service key and region. It passes false so the raw response body is
        /// not written to the log; Get still logs the parsed object's ToString, and CheckJsonResult
        /// logs it again.
        /// </summary>
        public AzureKeyResponse GetAzureKeyAndRegion()
        {
            Request = Requests.GetAzureKeyAndRegion;

            return Get<AzureKeyResponse>(false);
        }

        /// <summary>
        /// Sends a request with no body, signs it over empty content, deserializes into T and
        /// checks the result code. It uses whatever verb Method gives for the current Request,
        /// although all shown callers use GET operations.
        /// </summary>
        T Get<T>(bool logResponse = true) where T : MyResponse
        {
            //リクエストを送信して応答を受け取る
            string str = WebRequestResponse.Request(Url, GetHeaders(""), Method);
            // Skipping this raw-body log is the only difference the flag makes.
            if (logResponse)
            {
                Global.Log.Info(str);
            }

            // If the body is not valid JSON for T, the exception comes from the deserializer
            // before any result-code check runs.
            T responseObject = JsonConvert.DeserializeObject<T>(str);
            // Replaces a null message with "" so the Contains call in CheckJsonResult does not
            // fail.
            if (responseObject.ErrorMessage == null)
            {
                responseObject.ErrorMessage = "";
            }
            Global.Log.Info(responseObject.ToString());
            CheckJsonResult(responseObject);

            return responseObject;
        }

        /// <summary>
        /// Like Get&lt;T&gt;, but it goes through RequestWithoutLog and does not replace a null
        /// ErrorMessage before the check. The polling loops use it so that repeated status requests
        /// do not each log the full response.
        /// </summary>
        T GetWithoutLog<T>() where T : MyResponse
        {
            //リクエストを送信して応答を受け取る
            T responseObject = JsonConvert.DeserializeObject<T>(WebRequestResponse.RequestWithoutLog(Url, GetHeaders(""), Method));
            CheckJsonResult(responseObject);
            return responseObject;
        }

        /// <summary>
        /// Sends the current Request with no body, signs it over empty content and only checks the
        /// result code.
        /// </summary>
        void Delete()
        {
            //リクエストを送信して応答を受け取る
            MyResponse myResponse = JsonConvert.DeserializeObject<MyResponse>(WebRequestResponse.Request(Url, GetHeaders(""), Method));
            CheckJsonResult(myResponse);
        }

        /// <summary>
        /// Standard send for form-style requests. If sendParam has a "content" entry it is signed,
        /// otherwise "" is signed; the whole dictionary is sent as parameters along with the verb
        /// from Method.
        /// </summary>
        T SendAndLoad<T>(Dictionary<string, string> sendParam) where T : MyResponse
        {
            //リクエストを送信して応答を受け取る
            string str = WebRequestResponse.Request(Url, GetHeaders(sendParam.Keys.Contains("content") ? sendParam["content"] : ""), Method, sendParam);
            // T decides which extra fields such as guid or text are read; CheckJsonResult then
            // rejects any nonzero result code.
            T myResponse = JsonConvert.DeserializeObject<T>(str);
            CheckJsonResult(myResponse);

            return myResponse;
        }

        /// <summary>
        /// Non-generic twin of SendAndLoad&lt;T&gt; for calls whose reply only needs the
        /// result-code check.
        /// </summary>
        void SendAndLoad(Dictionary<string, string> sendParam)
        {
            //リクエストを送信して応答を受け取る
            MyResponse myResponse = JsonConvert.DeserializeObject<MyResponse>(WebRequestResponse.Request(Url, GetHeaders(sendParam.Keys.Contains("content") ? sendParam["content"] : ""), Method, sendParam));
            CheckJsonResult(myResponse);
        }

        /// <summary>
        /// File-upload variant: the same signing rule, but the file at absFilePath is sent too and
        /// Method is not passed, so WebRequestResponse.Request in its file overload decides how the
        /// request is built.
        /// </summary>
        T SendAndLoad<T>(Dictionary<string, string> sendParam, string absFilePath) where T : MyResponse
        {
            //リクエストを送信して応答を受け取る
            string str = WebRequestResponse.Request(Url, GetHeaders(sendParam.Keys.Contains("content") ? sendParam["content"] : ""), sendParam, absFilePath);
            T myResponse = JsonConvert.DeserializeObject<T>(str);
            CheckJsonResult(myResponse);

            return myResponse;
        }

        /// <summary>
        /// Same as the file upload above but routed through RequestForGemini, used by
        /// UploadSoundFileForGemini.
        /// </summary>
        T SendAndLoadForGemini<T>(Dictionary<string, string> sendParam, string absFilePath) where T : MyResponse
        {
            //リクエストを送信して応答を受け取る
            string str = WebRequestResponse.RequestForGemini(Url, GetHeaders(sendParam.Keys.Contains("content") ? sendParam["content"] : ""), sendParam, absFilePath);
            T myResponse = JsonConvert.DeserializeObject<T>(str);
            CheckJsonResult(myResponse);

            return myResponse;
        }

        /// <summary>
        /// Returns the raw response text without deserializing it or calling CheckJsonResult, so
        /// callers see server errors only as whatever the string contains. With no upload path it
        /// goes through Request2 and passes downloadPath; otherwise it uploads the file.
        /// </summary>
        string SendAndLoadForiSpring(Dictionary<string, string> sendParam, string absFilePath = null, string downloadPath = null)
        {
            //リクエストを送信して応答を受け取る
            if (absFilePath == null)
            {
                // downloadPath is forwarded only on this branch; it is ignored when a file is
                // uploaded.
                return WebRequestResponse.Request2(this.Url, this.GetHeaders(sendParam.Keys.Contains("content") ? sendParam["content"] : ""), sendParam, downloadPath);
            }

            return WebRequestResponse.Request(this.Url, this.GetHeaders(sendParam.Keys.Contains("content") ? sendParam["content"] : ""), sendParam, absFilePath);
        }

        /// <summary>
        /// Static probe that posts to api/login under the given base URL with no headers and no
        /// body, then applies the usual result-code check. It does not read ApiAddr, so a URL can
        /// be tested before it is stored. Any nonzero code throws, and a non-JSON reply fails in
        /// deserialization.
        /// </summary>
        public static void CheckConnection(string url)
        {
            //セッション張れるかチェック
            MyResponse myResponse = JsonConvert.DeserializeObject<MyResponse>(WebRequestResponse.Request(
                                        url + (url.EndsWith("/") ? "" : "/") + @"api/login"
                                        , new NameValueCollection()
                                        , "POST"));
            CheckJsonResult(myResponse);
        }

        /// <summary>
        /// Lists videos and converts each entry with MakeVideo. A response without a list yields an
        /// empty list rather than null.
        /// </summary>
        public List<Video> GetVideos()
        {
            Request = Requests.GetVideos;

            VideoListResponse response = Get<VideoListResponse>();
            // A missing list in the JSON deserializes to null, which is handled here before Select
            // would throw.
            if (response.Videos == null)
            {
                return new List<Video>();
            }
            return response.Videos.Select(g => {
                return g.MakeVideo();
            }).ToList();
        }

        /// <summary>
        /// Same pattern as GetVideos for HTML slides: a null list becomes an empty list, and each
        /// entry goes through MakeSlide.
        /// </summary>
        public List<HtmlSlide> GetHtmlSlides()
        {
            Request = Requests.GetHtmlSlides;

            HtmlSlideListResponse response = Get<HtmlSlideListResponse>();
            if (response.HtmlSlides == null)
            {
                return new List<HtmlSlide>();
            }
            return response.HtmlSlides.Select(g => {
                return g.MakeSlide();
            }).ToList();
        }

        /// <summary>
        /// Two steps. A signed POST asks the server to synthesize speech and returns a
        /// FileGetResponse whose Url points at the audio, and the file is then fetched from that
        /// Url into absFilePath. If the first step fails, its exception propagates directly; only
        /// the download step has the fallback below.
        /// </summary>
        public void DownloadTextToSpeech(Dictionary<string, string> param, string absFilePath)
        {
            Request = Requests.TextToSpeech;
            
            Global.Log.Info("SPEECH JSON: " +JsonConvert.SerializeObject(param));

            // The same JSON is logged above and signed here; it is serialized twice with identical
            // input, so the text matches.
            FileGetResponse get = SendAndLoad<FileGetResponse>(new Dictionary<string, string>() { { "content", JsonConvert.SerializeObject(param) } });
            try
            {
                // HttpClientのインスタンス作成
                Global.Log.Info(get.Url);
                // Uses the shared HttpClient and blocks on .Result, so the calling thread waits
                // for the response headers.
                HttpResponseMessage response = WebRequestResponse.httpClient.GetAsync(new Uri(get.Url)).Result;

                // レスポンスがエラーならException発生
                if (response.IsSuccessStatusCode)
                {
                    // ファイル保存用Streamをオープン
                    using (FileStream saveFileStream = File.Create(absFilePath))
                    using (Stream httpStream = response.Content.ReadAsStreamAsync().Result)
                    {
                        // File.Create has already created or truncated the target, so a copy that
                        // fails partway leaves a partial file that the fallback overwrites.
                        Global.Log.Info("FILE DOWNLOAD START：" + absFilePath);
                        httpStream.CopyTo(saveFileStream);
                        Global.Log.Info("FILE DOWNLOAD END：" + absFilePath);
                        // Flushes before the using blocks dispose the streams, so the data is
                        // written out inside the try and a write error is caught by the fallback
                        // handler.
                        saveFileStream.Flush();
                    }
                }
                else
                {
                    // エラー処理
                    var contentValue = response.StatusCode.ToString() + " : " + response.ReasonPhrase;
                    // A non-success status is turned into an exception so the same catch block
                    // handles it and retries with the other download method.
                    Global.Log.Info("FILE DOWNLOAD ERROR" + contentValue);
                    throw new Exception(contentValue);
                }
            }
            catch (Exception e)
            {
                // Any failure of the HttpClient path, including the status error thrown above,
                // leads to one retry through DownloadWebReq with the same URL and path.
                Global.Log.Warn(e);
                try
                {
                    WebRequestResponse.DownloadWebReq(get.Url, absFilePath);
                }
                catch (Exception e1)
                {
                    Global.Log.Warn(e);
                    // If the retry also fails, its inner exception is thrown when there is one;
                    // otherwise the bare throw rethrows e1, the retry's exception, not the first
                    // one.
                    if (e1.InnerException != null)
                    {
                        throw e1.InnerException;
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Posts text for translation and returns only the first translated string. The server
        /// wraps the translation service's own JSON as the string TranslatedJson, which is parsed a
        /// second time into DeepLResponse.
        /// </summary>
        public string Translate(Dictionary<string, string> param)
        {
            Request = Requests.Translate;
            Console.WriteLine(JsonConvert.SerializeObject(param));
            TranslateResponse response = SendAndLoad<TranslateResponse>(new Dictionary<string, string>() { { "content", JsonConvert.SerializeObject(param) } });
            Global.Log.Info("TRANSRATION RESULT: " + response.TranslatedJson);
            // Reads element 0 of Translations, so a reply with an empty Translations list throws
            // here instead of returning.
            return JsonConvert.DeserializeObject<DeepLResponse>(response.TranslatedJson).Translations[0]["text"];
        }

        /// <summary>
        /// Reports that a translation has ended through the usage-posting path; only the result
        /// code is checked.
        /// </summary>
        public void TranslationEnd(Dictionary<string, string> param)
        {
            Request = Requests.TranslationEnd;
            SendFunctionUsage(new Dictionary<string, string>() { { "content", JsonConvert.SerializeObject(param) } });

        }

        /// <summary>
        /// Starts a multi-language translation job and returns the job id from the reply's guid
        /// field; the SummarizeTextResponse type is reused because only guid is read.
        /// </summary>
        public string GetUploadTranslationId(Dictionary<string, string> param)
        {
            Request = Requests.MultiTranslation;
            Global.Log.Info(JsonConvert.SerializeObject(param));
            SummarizeTextResponse response = SendAndLoad<SummarizeTextResponse>(new Dictionary<string, string>() { { "content", JsonConvert.SerializeObject(param) } });
            return response.guid;
        }
        /// <summary>
        /// Uploads a document with its translation options and returns the document id from the
        /// reply. GetDocumentTranslationStatus and DownloadDocumentTranslation take an id and place
        /// it in the translations/{id} path.
        /// </summary>
        public string UploadDocumentTranslation(Dictionary<string, string> param, string absFilePath)
        {
            Request = Requests.UploadDocumentTranslation;
            Console.WriteLine(JsonConvert.SerializeObject(param));
            UploadDocumentTranslationResponse response = SendAndLoad<UploadDocumentTranslationResponse>(new Dictionary<string, string>() { { "content", JsonConvert.SerializeObject(param) } }, absFilePath);
            Global.Log.Info("TranslateDocument RESULT: " + response.documentGuid);
            return response.documentGuid;
        }

        /// <summary>
        /// Uploads an audio file for speech-to-text and returns the id the server assigns;
        /// DownloadSoundFileAsync takes an id and polls speech_to_texts/{id}/result.
        /// </summary>
        public string UploadSoundFile(Dictionary<string, string> param, string absFilePath)
        {
            Request = Requests.UploadFileToCloud;
            Console.WriteLine(JsonConvert.SerializeObject(param));
            Global.Log.Info(JsonConvert.SerializeObject(param));
            UploadSoundFileResponse response = SendAndLoad<UploadSoundFileResponse>(new Dictionary<string, string>() { { "content", JsonConvert.SerializeObject(param) } }, absFilePath);
            Global.Log.Info("TextConversion RESULT: " + response.soundGuid);
            return response.soundGuid;
        }

        /// <summary>
        /// Same as UploadSoundFile but posted to the upload_for_gemini path through
        /// RequestForGemini.
        /// </summary>
        public string UploadSoundFileForGemini(Dictionary<string, string> param, string absFilePath)
        {
            Request = Requests.UploadSoundForGemini;
            Console.WriteLine(JsonConvert.SerializeObject(param));
            Global.Log.Info(JsonConvert.SerializeObject(param));
            UploadSoundFileResponse response = SendAndLoadForGemini<UploadSoundFileResponse>(new Dictionary<string, string>() { { "content", JsonConvert.SerializeObject(param) } }, absFilePath);
            Global.Log.Info("TextConversion RESULT: " + response.soundGuid);
            return response.soundGuid;
        }

        /// <summary>
        /// Uploads a presentation file for HTML conversion and returns the server's raw reply
        /// without a result-code check, because SendAndLoadForiSpring does not call
        /// CheckJsonResult.
        /// </summary>
        public String UploadForiSpring(Dictionary<string, string> param, string absFilePath)
        {
            Request = Requests.PPtoHTML;
            Console.WriteLine(JsonConvert.SerializeObject(param));
            string response = SendAndLoadForiSpring(new Dictionary<string, string>() { { "content", JsonConvert.SerializeObject(param) } }, absFilePath);
            Global.Log.Info("TranslateDocument RESULT: " + response);
            return response;
        }

        /// <summary>
        /// Stores the id in Guid before the GET so the path becomes
        /// translations/{uuid}/document_status; the status and remaining seconds are logged and the
        /// full response is returned.
        /// </summary>
        public GetDocumentTranslationStatusResponse GetDocumentTranslationStatus(string uuid)
        {
            Guid = uuid;
            Request = Requests.GetDocumentTranslationStatus;

            GetDocumentTranslationStatusResponse response = Get<GetDocumentTranslationStatusResponse>();
            Global.Log.Info("TranslateDocument RESULT STATUS: " + response.translationStatus);
            Global.Log.Info("TranslateDocument RESULT SEC: " + response.secondsRemaining);
            return response;
        }

        /// <summary>
        /// Uses the same id placement as the status call; the returned response carries a url
        /// field, which is logged and not downloaded here.
        /// </summary>
        public DownloadDocumentTranslationResponse DownloadDocumentTranslation(string uuid)
        {
            Guid = uuid;
            Request = Requests.DownloadDocumentTranslation;

            DownloadDocumentTranslationResponse response = Get<DownloadDocumentTranslationResponse>();
            Global.Log.Info("TranslateDocument RESULT STATUS: " + response.url);
            return response;
        }

        /// <summary>
        /// Polls the speech-to-text result until the server reports finished as nonzero or the
        /// token is cancelled, waiting 10 seconds between requests. If the job finishes at 25
        /// seconds and each request is quick, requests go out at about 0, 10, 20 and 30 seconds.
        /// The instance must not be used for another call while this runs, because Url is rebuilt
        /// from Request and Guid on every poll.
        /// </summary>
        public async Task<DownloadSoundFileResponse> DownloadSoundFileAsync(string uuid, CancellationToken token)
        {
            Guid = uuid;
            Request = Requests.DownloadFileFromCloud;
            Global.Log.Info(Method + ":" + Url);

            DownloadSoundFileResponse response = GetWithoutLog<DownloadSoundFileResponse>();
            // Cancellation noticed here ends the loop and returns the last response, which may
            // still have finished == 0; callers must check that field.
            while (response.finished == 0 && !token.IsCancellationRequested)
            {
                // Cancellation during the delay throws TaskCanceledException instead of returning.
                await Task.Delay(10000, token);
                response = GetWithoutLog<DownloadSoundFileResponse>();
            }
            Global.Log.Info("END:" + Url);
            Global.Log.Info("SpeechToText RESULT STATUS: " + response.finished);
            return response;
        }

        /// <summary>
        /// Same polling loop as DownloadSoundFileAsync, but parsed as a diarization result; both
        /// hit the same speech_to_texts/{id}/result path and differ only in the type deserialized.
        /// </summary>
        public async Task<DownloadDiarizationSoundFileResponse> DownloadDiarizationSoundFileAsync(string uuid, CancellationToken token)
        {
            Guid = uuid;
            Request = Requests.DownloadFileFromCloud;
            Global.Log.Info(Method + ":" + Url);

            DownloadDiarizationSoundFileResponse response = GetWithoutLog<DownloadDiarizationSoundFileResponse>();
            while (response.finished == 0 && !token.IsCancellationRequested)
            {
                await Task.Delay(10000, token);
                response = GetWithoutLog<DownloadDiarizationSoundFileResponse>();
            }
            Global.Log.Info("END:" + Url);
            Global.Log.Info("SpeechToText RESULT STATUS: " + response.finished);
            return response;
        }

        /// <summary>
        /// Fetches the QR code for a video as an Image over a signed request with no body; no JSON
        /// result check applies because the reply is image data.
        /// </summary>
        public Image GetVideoQRCodeImage(string guid)
        {
            Guid = guid;
            Request = Requests.GetVideoQRImage;

            return WebRequestResponse.RequestImage(Url, GetHeaders(""), Method);
        }

        /// <summary>
        /// Same as GetVideoQRCodeImage but for the html_slides/{guid}/qr_image path.
        /// </summary>
        public Image GetHtmlSlideQRCodeImage(string guid)
        {
            Guid = guid;
            Request = Requests.GetHtmlSlideQRImage;

            return WebRequestResponse.RequestImage(Url, GetHeaders(""), Method);
        }

        /// <summary>
        /// Unauthenticated-style info call: GetHeaders adds the signed headers only if an API key
        /// is already set.
        /// </summary>
        public AppInfoResponse GetAppInfo()
        {
            Request = Requests.AppInfo;

            return Get<AppInfoResponse>();
        }

        /// <summary>
        /// Posts text for dictionary conversion and returns the converted text from the reply.
        /// </summary>
        public string DictionaryConvert(Dictionary<string, string> param)
        {
            Request = Requests.DictionaryConvert;
            Console.WriteLine(JsonConvert.SerializeObject(param));
            DictionaryConvertResponse response = SendAndLoad<DictionaryConvertResponse>(new Dictionary<string, string>() { { "content", JsonConvert.SerializeObject(param) } });
            Global.Log.Info("DICTIONARY CONVERSION RESULT: " + response.ResultText);
            return response.ResultText;
        }

        /// <summary>
        /// Requests a presentation-to-HTML conversion. notes is sent as "1" or "0" from
        /// display_note. With no upload path, the JSON goes through SendAndLoadForiSpring, which
        /// passes downloadPath on; with a path, the work is handed to Auth.RequestForiSpring.
        /// Either way the raw string is parsed into iSpringGetResponse without CheckJsonResult.
        /// </summary>
        public iSpringGetResponse RequestPPtoHtml(string filename, string uuid, bool display_note, string absFilePath = null, string downloadPath = null)
        {
            var param = new Dictionary<string, string>()
            {
                { "file_name", filename },
                { "uuid", uuid },
                { "notes", display_note ? "1" : "0" }
            };

            Request = Requests.PPtoHTML;
            Console.WriteLine(JsonConvert.SerializeObject(param));
            string response = "";
            // Request is set to PPtoHTML for both branches, but only this branch builds its URL
            // and signature from this instance.
            if (absFilePath == null)
            {
                response = SendAndLoadForiSpring(new Dictionary<string, string>() { { "content", JsonConvert.SerializeObject(param) } }, null, downloadPath);
            }
            else
            {
                response = Auth.RequestForiSpring( filename, uuid, display_note, absFilePath);
            }
            Global.Log.Info("ConvertPPtoHtml RESULT: " + response);
            
            // A reply that is not JSON for iSpringGetResponse fails here in deserialization rather
            // than with a result-code exception.
            return JsonConvert.DeserializeObject<iSpringGetResponse>(response);
        }

        /// <summary>
        /// Posts an application usage record through SendFunctionUsage; only the result code is
        /// checked.
        /// </summary>
        public void SendApplicationUsage(Dictionary<string, string> param)
        {
            Request = Requests.SendFunctionUsage;
            Console.WriteLine(JsonConvert.SerializeObject(param));
            SendFunctionUsage(new Dictionary<string, string>() { { "content", JsonConvert.SerializeObject(param) } });
        }
        
        /// <summary>
        /// Starts a background summarization job and returns its id; GetBackProcessText and
        /// GetBackProcessTextResult take such an id and read background_texts/{id}.
        /// </summary>
        public string SummarizeTextId(Dictionary<string, string> param)
        {
            Request = Requests.SummarizeText;
            SummarizeTextResponse response = SendAndLoad<SummarizeTextResponse>(new Dictionary<string, string>() { { "content", JsonConvert.SerializeObject(param) } });
            return response.guid;
        }

        public string ProofreadTextId(Dictionary<string, string> param)
        {
            Request = Requests.ProofreadText;
            ProofreadTextResponse response = SendAndLoad<ProofreadTextResponse>(new Dictionary<string, string>() { { "content", JsonConvert.SerializeObject(param) } });
            return response.guid;
        }

        /// <summary>
        /// Starts a bullet-point job. It reuses ProofreadTextResponse because only the guid field
        /// is read; PickQAId, MakeQAId and MakeQuestionId below follow the same pattern with
        /// different paths.
        /// </summary>
        public string MakeBulletPointId(Dictionary<string, string> param)
        {
            Request = Requests.BulletPoints;
            ProofreadTextResponse response = SendAndLoad<ProofreadTextResponse>(new Dictionary<string, string>() { { "content", JsonConvert.SerializeObject(param) } });
            return response.guid;
        }


        /// <summary>
        /// Starts a job under the pick_q_and_a path and returns the job id.
        /// </summary>
        public string PickQAId(Dictionary<string, string> param)
        {
            Request = Requests.PickQAndA;
            ProofreadTextResponse response = SendAndLoad<ProofreadTextResponse>(new Dictionary<string, string>() { { "content", JsonConvert.SerializeObject(param) } });
            return response.guid;
        }
        public string MakeQAId(Dictionary<string, string> param)
        {
            Request = Requests.MakeQAndA;
            ProofreadTextResponse response = SendAndLoad<ProofreadTextResponse>(new Dictionary<string, string>() { { "content", JsonConvert.SerializeObject(param) } });
            return response.guid;
        }

        public string MakeQuestionId(Dictionary<string, string> param)
        {
            Request = Requests.MakeQuiz;
            ProofreadTextResponse response = SendAndLoad<ProofreadTextResponse>(new Dictionary<string, string>() { { "content", JsonConvert.SerializeObject(param) } });
            return response.guid;
        }
        /// <summary>
        /// Uploads an image for text extraction with the file-upload send and returns the job id
        /// from the reply.
        /// </summary>
        public string UploadImageFile(Dictionary<string, string> param, string absFilePath)
        {
            Request = Requests.UploadImageToText;
            Console.WriteLine(JsonConvert.SerializeObject(param));
            Global.Log.Info(JsonConvert.SerializeObject(param));
            ProofreadTextResponse response = SendAndLoad<ProofreadTextResponse>(new Dictionary<string, string>() { { "content", JsonConvert.SerializeObject(param) } }, absFilePath);
            Global.Log.Info("TextConversion RESULT: " + response.guid);
            return response.guid;
        }

        /// <summary>
        /// Uploads a PDF for direct text extraction and returns the text. The reply's
        /// passwordResult decides the outcome: 0 returns the text, 1 raises the missing-password
        /// message, and any other value, for example 2, raises the wrong-password message.
        /// </summary>
        public string UploadPdfToText(Dictionary<string, string> param, string absFilePath)
        {
            Request = Requests.UploadPdfToText;
            var nowPass = "";
            // Takes the password out of the caller's dictionary so the log line below does not
            // contain it, then puts it back. If the key was absent, nowPass becomes null and a
            // null entry is added. The caller's dictionary is modified, and the key ends up
            // re-inserted after the other entries.
            param.Remove("pdf_password", out nowPass);
            Global.Log.Info(JsonConvert.SerializeObject(param));
            // The password must be back before serialization so it is part of the signed and sent
            // content.
            param.Add("pdf_password", nowPass);
            UploadPdfTextResponse response = SendAndLoad<UploadPdfTextResponse>(new Dictionary<string, string>() { { "content", JsonConvert.SerializeObject(param) } }, absFilePath);
            // The result code has already passed CheckJsonResult, so a password problem arrives as
            // a successful reply that is rejected here.
            if (response.passwordResult == 0)
            {
                Global.Log.Info("PDFTextConversionResult: " + response.text);
                return response.text;
            }
            else
            {
                // Only 1 selects the missing-password message; every other nonzero value falls to
                // the wrong-password branch.
                if (response.passwordResult == 1)
                {
                    var noPassMesse = Properties.Resources.PdfToTextNoPassError;
                    Global.Log.Error(noPassMesse);
                    throw new Exception(noPassMesse);
                }
                else
                {
                    var wrongPassMesse = Properties.Resources.PdfToTextWrongPassError;
                    Global.Log.Error(wrongPassMesse);
                    throw new Exception(wrongPassMesse);
                }
            }

        }

        /// <summary>
        /// Image-based PDF variant: the same password handling and passwordResult rules as
        /// UploadPdfToText, but on success it returns a job id, which PdfImageResultStatus can
        /// query.
        /// </summary>
        public string UploadPdfImageToText(Dictionary<string, string> param, string absFilePath)
        {
            Request = Requests.UploadPdfImageToText;
            var nowPass = "";
            param.Remove("pdf_password", out nowPass);
            Global.Log.Info(JsonConvert.SerializeObject(param));
            param.Add("pdf_password", nowPass);
            UploadPdfImageTextResponse response = SendAndLoad<UploadPdfImageTextResponse>(new Dictionary<string, string>() { { "content", JsonConvert.SerializeObject(param) } }, absFilePath);
            // On 0 only the id is returned; the text itself comes from a later status call.
            if (response.passwordResult == 0)
            {
                Global.Log.Info("PDFTextConversionId: " + response.guid);
                return response.guid;
            }
            else
            {
                if (response.passwordResult == 1)
                {
                    var noPassMesse = Properties.Resources.PdfToTextNoPassError;
                    Global.Log.Error(noPassMesse);
                    throw new Exception(noPassMesse);
                }
                else
                {
                    var wrongPassMesse = Properties.Resources.PdfToTextWrongPassError;
                    Global.Log.Error(wrongPassMesse);
                    throw new Exception(wrongPassMesse);
                }
            }
        }


        /// <summary>
        /// Reads pdf_to_texts/image_status/{guid} once and logs its Status; callers decide whether
        /// to ask again.
        /// </summary>
        public UploadPdfImageResultResponse PdfImageResultStatus(string guid)
        {
            Guid = guid;
            Request = Requests.StatusPdfImageResult;
            UploadPdfImageResultResponse status = Get<UploadPdfImageResultResponse>();
            Global.Log.Info(status.Status);
            return status;
        }

        /// <summary>
        /// Reads the background job at background_texts/{guid} and logs its status.
        /// </summary>
        public BackGroundTextResponse GetBackProcessText(string guid)
        {
            Guid = guid;
            Request = Requests.GetBackProcessText;

            BackGroundTextResponse status = Get<BackGroundTextResponse>();

            Global.Log.Info(status.status);
            return status;
        }
        /// <summary>
        /// Hits the same path as GetBackProcessText but deserializes into the result type, so the
        /// same reply can be read for its result fields.
        /// </summary>
        public BackGroundTextResultResponse GetBackProcessTextResult(string guid)
        {
            Guid = guid;
            Request = Requests.GetBackProcessText;

            BackGroundTextResultResponse status = Get<BackGroundTextResultResponse>();
            Global.Log.Info(status.status);
            return status;
        }

        /// <summary>
        /// Opens a real-time speech-to-text session by posting a fixed one-entry JSON object and
        /// returns the session id from sttGuid.
        /// </summary>
        public string RealTimeSTTStart()
        {
            Request = Requests.RealTimeSTTStart;
            // The fixed object gives the signature and body a non-empty content string.
            var content = new Dictionary<string, string>() { { "a", "b" } };
            RealTimeSTTStartResponse response = SendAndLoad<RealTimeSTTStartResponse>(new Dictionary<string, string>() { { "content", JsonConvert.SerializeObject(content) } });
            return response.sttGuid;
        }

        /// <summary>
        /// Reports usage when real-time recognition ends, posting the caller's data through
        /// SendFunctionUsage to the realtime_usage path.
        /// </summary>
        public void RealTimeSTTEnd(Dictionary<string, string> param)
        {
            Request = Requests.RealTimeSTTUsage;
            SendFunctionUsage(new Dictionary<string, string>() { { "content", JsonConvert.SerializeObject(param) } });
        }

        /// <summary>
        /// Posts speech usage data; it follows the same send-and-check path as SendFunctionUsage,
        /// through SpeechUsage.
        /// </summary>
        public void SendSpeechUsage(Dictionary<string, string> param)
        {
            Request = Requests.SendSpeechUsage;
            Console.WriteLine(JsonConvert.SerializeObject(param));
            SpeechUsage(new Dictionary<string, string>() { { "content", JsonConvert.SerializeObject(param) } });
        }

        /// <summary>
        /// Requires a "content" entry, which it signs and sends with the verb from Method, then
        /// checks the result code.
        /// </summary>
        void SpeechUsage(Dictionary<string, string> sendParam)
        {

            MyResponse myResponse = JsonConvert.DeserializeObject<MyResponse>(WebRequestResponse.Request(Url , GetHeaders(sendParam["content"]), Method, sendParam));
            CheckJsonResult(myResponse);
        }
        /// <summary>
        /// Shared signed file upload for the video, subtitle and HTML slide uploads below;
        /// sendParam must contain "content", and only the result code is checked.
        /// </summary>
        void UploadVideo(Dictionary<string, string> sendParam, string absFilePath)
        {
            MyResponse myResponse = JsonConvert.DeserializeObject<MyResponse>(WebRequestResponse.Request(Url, GetHeaders(sendParam["content"]), sendParam, absFilePath));
            CheckJsonResult(myResponse);
        }
        public void UploadPopcornVideo(Dictionary<string, string> param, string absFilePath)
        {
            Request = Requests.UploadPopcornVideo;
            UploadVideo(new Dictionary<string, string>() { { "content", JsonConvert.SerializeObject(param) } }, absFilePath);
        }
        /// <summary>
        /// Stores the video id so the upload goes to videos/{video_id}/video_texts/upload.
        /// </summary>
        public void UploadVttFile(string video_id, Dictionary<string, string> param, string absFilePath)
        {
            Guid = video_id;
            Request = Requests.UploadPopcornVtt;
            UploadVideo(new Dictionary<string, string>() { { "content", JsonConvert.SerializeObject(param) } }, absFilePath);
        }
        /// <summary>
        /// Request is set before Guid here; the order does not matter because the URL is built only
        /// when UploadVideo runs, and by then both are set.
        /// </summary>
        public void UploadHtmlSlide(Dictionary<string, string> param, string absFilePath, string htmlId)
        {
            Request = Requests.UploadHtmlSlide;
            Guid = htmlId;
            UploadVideo(new Dictionary<string, string>() { { "content", JsonConvert.SerializeObject(param) } }, absFilePath);
        }
    }
}
