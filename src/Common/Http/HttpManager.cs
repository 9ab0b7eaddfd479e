using Rennevex.Common.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Rennevex.Common.Http
{
    /// <summary>
    /// Posts a request on a pool thread and reports the outcome through a callback.
    /// </summary>
    public class HttpManager
    {
        /// <summary>
        /// respStr is the reply body ("" when there is none), statusCode the HTTP status (0 when no
        /// reply arrived) and ex the error, or null on a 2xx reply.
        /// </summary>
        public delegate void AsyRequetCallback(object userState, string respStr, int statusCode, WebException ex);

        public HttpManager()
        {
        }

        /// <summary>
        /// The returned task never faults: errors go to the callback, and an exception thrown by
        /// the callback is logged.
        /// </summary>
        public Task PostAsync(string url, string body, AsyRequetCallback callback, string contentType = "application/json", object userState = null, int? timeoutMs = null, Dictionary<string, string> headers = null, bool logBody = false)
        {
            return Task.Run(() =>
            {
                string respStr = "";
                int statusCode = 0;
                WebException error = null;

                RennevexLogger.DebugLog("POST " + url, "HttpManager");
                if (logBody)
                {
                    RennevexLogger.DebugLog("body : " + body, "HttpManager");
                }

                try
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                    request.Method = "POST";
                    request.ContentType = contentType;
                    if (timeoutMs.HasValue)
                    {
                        request.Timeout = timeoutMs.Value;
                    }
                    if (headers != null)
                    {
                        foreach (KeyValuePair<string, string> header in headers)
                        {
                            request.Headers[header.Key] = header.Value;
                        }
                    }

                    byte[] data = Encoding.UTF8.GetBytes(body ?? "");
                    request.ContentLength = data.Length;
                    using (Stream requestStream = request.GetRequestStream())
                    {
                        requestStream.Write(data, 0, data.Length);
                    }

                    // The synchronous calls keep request.Timeout in force; this already runs on a
                    // pool thread.
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    {
                        respStr = ReadBody(response);
                        statusCode = (int)response.StatusCode;
                    }
                }
                catch (WebException ex)
                {
                    error = ex;
                    // An error status still carries a reply, with its own status and body.
                    if (ex.Response is HttpWebResponse errorResponse)
                    {
                        using (errorResponse)
                        {
                            statusCode = (int)errorResponse.StatusCode;
                            try
                            {
                                respStr = ReadBody(errorResponse);
                            }
                            catch (Exception)
                            {
                                respStr = "";
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A bad URL or a broken body read has no reply to report.
                    respStr = "";
                    statusCode = 0;
                    error = new WebException(ex.Message, ex);
                }

                if (error != null)
                {
                    RennevexLogger.DebugLog($"POST {url} failed : {statusCode} {error.Message}", "HttpManager");
                }

                try
                {
                    callback?.Invoke(userState, respStr, statusCode, error);
                }
                catch (Exception ex)
                {
                    RennevexLogger.ErrorLog("callback exception : " + ex, "HttpManager");
                }
            });
        }

        private static string ReadBody(HttpWebResponse response)
        {
            using (Stream stream = response.GetResponseStream())
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
