/*
 * Talks to an HTTP server: uploads a file as a POST body and reads a JSON reply, downloads a
 * response stream or saves it to a file, and checks downloads against a CRC32 header. Requests
 * built by Initialize get no-cache settings, a 60-second timeout and proxy settings reloaded from
 * Root.DCPConfig at most every five minutes. The latest server result code, CRC32 header and
 * Content-Disposition file name are kept in static properties, and DownloadData(Uri, String,
 * bool?) reads the lastCrc32 set by the stream overload it calls. Failures are wrapped in
 * NetworkException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace GalviNia
{
    internal static class NetworkManager
    {
        /// <summary>
        /// Proxy settings as JSON, read by Initialize; null or a JSON null leaves requests with
        /// their default proxy.
        /// </summary>
        public static JToken proxyConfig { get; private set; } = null;

        private static String dataPostfix = ".data";
        /// <summary>
        /// Response header names: a nonzero SERVERRESPONSECODE marks a server-side failure in
        /// DownloadData, and CRC32 carries the expected checksum as a decimal unsigned integer.
        /// </summary>
        private static String respCode = "SERVERRESPONSECODE";
        private static String crc32Code = "CRC32";
        /// <summary>
        /// Set only on non-200 replies, to the JSON result value or -1 when it is absent;
        /// successful calls leave the previous value.
        /// </summary>
        public static int lastServerCode { get; private set; }
        /// <summary>
        /// Zero means no checksum header was sent, and the comparisons then skip the check.
        /// </summary>
        public static UInt32 lastCrc32 { get; private set; }
        public static string lastFileName { get; private set;  }

        /// <summary>
        /// Only the proxy argument is kept; Initialize overwrites it when its five-minute refresh
        /// fires.
        /// </summary>
        public static void SetConfig(JToken network, JToken proxy)
        {
            proxyConfig = proxy;
        }
        public static Object UploadData(String adress, String dataPath, NetworkParameters netParams)
        {
            return UploadData(new Uri(adress), dataPath, netParams);
        }
        public static Object UploadData(Uri adress, String dataPath, NetworkParameters netParams)
        {
            try
            {
                Logout.Write(logType.Debug, "(Network) Upload data to url: " + adress.AbsoluteUri);

                HttpWebRequest request = Initialize(adress, "POST");

                Logout.Write(logType.Debug, "(Network) ------------ Request -----------");
                #region REQUEST-BEGIN
                Dictionary<String, String> headers = netParams.GetHeaders();
                foreach (String key in headers.Keys)
                {
                    // Each header value is percent-escaped before sending, so a value a b goes out
                    // as a%20b.
                    String headerValue = Uri.EscapeDataString(headers[key]);
                    request.Headers.Add(key, headerValue);
                }
                foreach (String header in request.Headers)
                {
                    Logout.Write(logType.Debug, "(Network) (Request header) " + header + " : " + request.Headers[header]);
                }
                
                Byte[] data = File.ReadAllBytes(dataPath);
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }
                #endregion REQUEST-END
                //-----------------------------------------------------------------
                Logout.Write(logType.Debug, "(Network) ------------ Response ----------- ");
                #region RESPONSE-BEGIN
                WebResponse response;
                try
                {
                    response = request.GetResponse();
                }
                catch (WebException e) //404, 409, 401, 400
                {
                    // A WebException that carries a response, as for 4xx replies, is handled like
                    // a normal response so the JSON error body can be read; one without a response
                    // is rethrown.
                    response = e.Response;
                    if (response == null)
                    {
                        throw e; //Если ответ = null, значит это другая сетевая ошибка.
                    }
                }
                if (response == null)
                {
                    throw new NetworkException("Не удалось получить ответ от сервера. ", null);
                }
                using (Stream stream = response.GetResponseStream())
                using (StreamReader sr = new StreamReader(stream, Encoding.UTF8)) //encoding default set UTF8  
                {
                    HttpStatusCode respStatusCode = ((HttpWebResponse)response).StatusCode;
                    // The body is unescaped and parsed as JSON with result, message and data
                    // fields; text that is not JSON becomes a NetworkException.
                    String responseData = Uri.UnescapeDataString(sr.ReadToEnd());
                    Logout.Write(logType.Debug, "(Network) (Server response) " + responseData);
                    foreach (String header in response.Headers)
                    {
                        Logout.Write(logType.Debug, "(Network) (Response header) " + header + " : " + Uri.UnescapeDataString(response.Headers[header]));
                    }
                    JToken json;
                    try
                    {
                        json = JToken.Parse(responseData);
                    }
                    catch (Exception e)
                    {
                        throw new NetworkException("(Network) Не удалось обработать полученный ответ от сервера. ", e);
                    }
                    var result = (String)json["result"];
                    var message = (String)json["message"];
                    // Any status other than 200, including other 2xx codes, is an error; result
                    // must be an integer string or Int32.Parse throws.
                    if (respStatusCode != HttpStatusCode.OK)
                    {
                        lastServerCode = result == null ? -1 : Int32.Parse(result);
                        throw new NetworkException(String.Format("(Network) [HTTP code: {0}] Result: {1} Message: {2}", (Int32)respStatusCode, lastServerCode, message), null);
                    }
                    // Returns the data field, which is null when the reply has none.
                    return json["data"];
                }
                #endregion RESPONSE-END
            }
            catch (Exception e)
            {
                // Every failure, including the NetworkExceptions thrown above, is wrapped once
                // more, so the specific error sits in InnerException.
                throw new NetworkException("(Network) При запросе на сервер произошла ошибка. ", e);
            }
        }
        /// <summary>
        /// Uses WebClient rather than Initialize, so the proxy, timeout and cache settings from
        /// Initialize do not apply; an existing file is kept unless overwrite is true.
        /// </summary>
        public static void DownloadFile(String filePath, String url, bool overwrite = false)
        {
            try
            {
                using (WebClient webClient = new WebClient())
                {
                    if (File.Exists(filePath) && !overwrite)
                    {
                        Logout.Write(logType.Debug, "(Network) Skip download file is exist = " + filePath);
                        return;
                    }
                    Logout.Write(logType.Info, "(Network) Download file from (" + url + ") => (" + filePath + ")");

                    // Downloads into a temp file first, so filePath is replaced only after the
                    // checksum matches; on a mismatch the exception is thrown before filePath is
                    // touched.
                    String tempFile = IOManager.GetTempFilePath();
                    
                    webClient.DownloadFile(url, tempFile);
                    
                    String serverCheckSum = webClient.ResponseHeaders[crc32Code];
                    // Example: a CRC32 header of 12345 must equal ComputeChecksum of the temp
                    // file; a missing or empty header stores 0 and skips the comparison.
                    lastCrc32 = String.IsNullOrEmpty(serverCheckSum) ? 0 : UInt32.Parse(serverCheckSum);
                    UInt32 fileCheckSum = ZipManager.ComputeChecksum(tempFile);
                    if (lastCrc32 != fileCheckSum && lastCrc32 != 0)
                    {
                        throw new NetworkException(
                            String.Format("(Network) Контрольные суммы файлов не совпадают {0} = {1}. ", lastCrc32, fileCheckSum), null
                        );
                    }

                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }
                    File.Move(tempFile, filePath);
                    File.Delete(tempFile);

                    Logout.Write(logType.Info, "(Network) Download complete");
                }
            }
            catch (Exception e)
            {
                throw new NetworkException("(Network) Ошибка при скачивании файла с сервера. ", e);
            }
        }
        /// <summary>
        /// overwrite decides what happens when targetPath exists: false keeps it and returns, true
        /// deletes it first, and null downloads beside it under a unique name, such as a(0000).zip
        /// for a.zip.
        /// </summary>
        public static void DownloadData(Uri url, String targetPath, bool? overwrite = null)
        {
            Logout.Write(logType.Debug, String.Format("(Network) Download data: from ({0}) => ({1})", url, targetPath));
            if (File.Exists(targetPath))
            {
                if(overwrite == false)
                {
                    Logout.Write(logType.Debug, "(Network) Skip download (File exist: true)");
                    return;
                }
                else if(overwrite == true)
                {
                    File.Delete(targetPath);
                }
                if (overwrite == null)
                {
                    targetPath = IOManager.ChooseUniqueFileName(targetPath);
                }
            }

            // The stream overload sets lastCrc32 from the CRC32 header before returning, which the
            // check below relies on; the file is closed before hashing so ComputeChecksum reads
            // its final content.
            using (Stream dataStream = NetworkManager.DownloadData(url))
            {
                using (FileStream writer = File.OpenWrite(targetPath))
                {
                    dataStream.CopyTo(writer);
                }

                UInt32 fileCrc32 = ZipManager.ComputeChecksum(targetPath);
                if (lastCrc32 != fileCrc32 && lastCrc32 != 0)
                {
                    throw new NetworkException(
                        String.Format("(Network) Контрольные суммы файлов не совпадают {0} = {1}. ", lastCrc32, fileCrc32), null
                    );
                }
            }

            Logout.Write(logType.Debug, "(Network) Download data complete");
        }
        public static Stream DownloadData(Uri adress)
        {
            // Closed on any failure below; on success the caller disposes the returned stream.
            WebResponse response = null;
            try
            {
                // The reply is checked in order: HTTP status, then the SERVERRESPONSECODE header,
                // then the file name and checksum headers are recorded.
                Logout.Write(logType.Info, "(Network) --> DowndloadData");
                
                HttpWebRequest request = Initialize(adress, "GET");

                Logout.Write(logType.Debug, "(Network) ------------ Response ----------- ");
                #region RESPONSE-BEGIN
                try
                {
                    response = request.GetResponse();
                }
                catch (WebException e) //404, 409, 401, 400
                {
                    response = e.Response;
                    if (response == null)
                    {
                        throw e; //Если ответ = null, значит это другая сетевая ошибка.
                    }
                }
                if (response == null)
                {
                    throw new NetworkException("Не удалось получить ответ от сервера. ", null);
                }
                Stream stream = response.GetResponseStream();
                // The reader wraps the response stream, so disposing it closes that stream too; on
                // success it is left undisposed and the raw stream is returned.
                StreamReader sr = new StreamReader(stream, Encoding.UTF8); //encoding default set UTF8  

                HttpStatusCode respStatusCode = ((HttpWebResponse)response).StatusCode;
                Logout.Write(logType.Debug, "(Network) (Server response) HTTP code: " + (Int32)respStatusCode);
                foreach (String header in response.Headers)
                {
                    Logout.Write(logType.Debug, "(Network) (Response header) " + header + " : " + response.Headers[header]);
                }
                if (respStatusCode != HttpStatusCode.OK)
                {
                    String data = Uri.UnescapeDataString(sr.ReadToEnd());
                    Logout.Write(logType.Debug, "(Network) (Server response) Data = " + data);
                    JToken json;
                    try
                    {
                        // An empty error body is turned into a NetworkException inside the try, so
                        // it is rewrapped like a parse failure.
                        if(String.IsNullOrEmpty(data))
                        {
                            throw new NetworkException("Получен пустой ответ от сервера", null);
                        }
                        json = JToken.Parse(data);
                    }
                    catch (Exception e)
                    {
                        throw new NetworkException("(Network) Не удалось обработать полученный ответ от сервера. ", e);
                    }
                    var result = (String)json["result"];
                    var message = (String)json["message"];
                    lastServerCode = result == null ? -1 : Int32.Parse(result);
                    sr.Dispose();
                    throw new NetworkException(String.Format("(Network) [HTTP code: {0}] Result: {1} Message: {2}", (Int32)respStatusCode, lastServerCode, message), null);
                }
                String serverCode = response.Headers[respCode];
                Logout.Write(logType.Debug, "(Network) Server header code: " + serverCode);
                // A missing header or 0 means success; any other value fails with the body text as
                // the message.
                if (serverCode != "0" && !String.IsNullOrEmpty(serverCode))
                {
                    String readed = Uri.UnescapeDataString(sr.ReadToEnd());
                    throw new NetworkException("(Network) (Error: " + serverCode + ") " + readed, null);
                }

                lastFileName = response.Headers["Content-Disposition"];
                if (!String.IsNullOrEmpty(lastFileName))
                {
                    // Regex.Split places the captured group at index 1, so attachment;
                    // filename="a%20b.zip" yields a%20b.zip, unescaped to a b.zip; a header
                    // without filename= gives a single piece, and reading index 1 throws.
                    lastFileName = Uri.UnescapeDataString(Regex.Split(lastFileName, "filename=\"?([^\";]+)\"?")[1]);
                }
                else
                {
                    lastFileName = null;
                }

                String serverCheckSum = response.Headers[crc32Code];
                lastCrc32 = String.IsNullOrEmpty(serverCheckSum) ? 0 : UInt32.Parse(serverCheckSum);
                #endregion RESPONSE-END

                Logout.Write(logType.Info, "(Network) <-- DowndloadData");

                return stream;
            }
            catch (Exception e)
            {
                response?.Close();
                throw new NetworkException("(Network) При запросе на сервер произошла ошибка. ", e);
            }
        }
        private static HttpWebRequest Initialize(Uri url, String method)
        {
            Logout.Write(logType.Info, "(Network) -> Request Initialize...");
            #region REQUEST-INIT
            if (url.AbsoluteUri == "")
            {
                throw new IllegalArgumentException("(Network) Неприемлемый URL для загрузки");
            }

            bool isWindowsXp = Environment.OSVersion.Version.Major <= 5;
            if (isWindowsXp)
            {
                if (url.Scheme == "https")
                {
                    String newUrl = url.ToString();
                    url = new Uri(newUrl.Remove(4, 1));
                    Logout.Write(logType.Debug, "(Windows XP) Смена протокола url с https на http.");
                }
                if (method == "POST")
                {
                    method = "PUT";
                }
            }

            Logout.Write(logType.Debug, "Method: " + method);
            Logout.Write(logType.Debug, "Url: " + url.ToString());
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.ContentType = "application/octet-stream; charset=utf-8";
            // NoCacheNoStore sends every request to the server and keeps responses out of the
            // cache.
            request.CachePolicy = new System.Net.Cache.RequestCachePolicy(
                System.Net.Cache.RequestCacheLevel.NoCacheNoStore //disable cache
            );
            request.Timeout = 60000; //60sec
            // With chunking off, the body goes out with a Content-Length header.
            request.SendChunked = false;
            request.AllowAutoRedirect = true;

            // Example: settings loaded 4 minutes ago are reused; at 5 minutes or more they are
            // reloaded and replace any value set by SetConfig.
            if(Root.DCPConfig.ProxyLastInit.Add(new TimeSpan(0, 5, 0)) <= DateTime.Now) //every 5 min
            {
                Root.DCPConfig.ProxyConfigUpdate();
                proxyConfig = Root.DCPConfig.Proxy;
            }
            if (proxyConfig != null && proxyConfig.Type != JTokenType.Null)
            {
                // The httpproxy object must hold usesystem, usesystemcredentials and port as
                // values these casts accept; a missing key makes its cast throw.
                JToken httpProxyTk = proxyConfig["httpproxy"];

                Boolean useSystem = (Boolean)httpProxyTk["usesystem"];
                Boolean useSystemCredentials = (Boolean)httpProxyTk["usesystemcredentials"];
                Int32 port = (Int32)httpProxyTk["port"];
                String host = (String)httpProxyTk["host"];
                String login = (String)httpProxyTk["login"];
                String password = (String)httpProxyTk["password"];

                Logout.Write(logType.Debug, "-- Proxy settings --");
                Logout.Write(logType.Debug, "host: " + host);
                Logout.Write(logType.Debug, "port: " + port);
                Logout.Write(logType.Debug, "login: " + login);
                Logout.Write(logType.Debug, "password: " + new String('*', password.Length));
                Logout.Write(logType.Debug, "useSystem: " + useSystem);
                Logout.Write(logType.Debug, "useSystemCredentials: " + useSystemCredentials);

                request.PreAuthenticate = true;

                // Settings apply in order, later ones winning: system proxy, then an explicit host
                // and port, then system credentials, then an explicit login and password. Example:
                // usesystem true with host proxy and port 8080 ends with a WebProxy for proxy:8080
                // that bypasses local addresses.
                if (useSystem)
                {
                    request.UseDefaultCredentials = true;
                    request.Proxy = WebRequest.GetSystemWebProxy();
                }

                if (!String.IsNullOrEmpty(host) && port > 0)
                {
                    request.Proxy = new WebProxy(host, port)
                    {
                        UseDefaultCredentials = false,
                        BypassProxyOnLocal = true
                    };
                }

                // Credentials go on whichever proxy is current, including the default one when
                // neither usesystem nor host and port applied.
                if (useSystemCredentials)
                {
                    request.Proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                }

                if (!String.IsNullOrEmpty(login) && !String.IsNullOrEmpty(password))
                {
                    NetworkCredential cred = new NetworkCredential(login, password);
                    request.Proxy.Credentials = cred;
                }

                // GetProxy returns the target URL itself when the proxy is bypassed, which is
                // logged as None.
                Uri proxyUri = request.Proxy.GetProxy(url);
                String proxyUsing = proxyUri != url ? proxyUri.ToString() : "None";
                Logout.Write(logType.Debug, "Use proxy: " + proxyUsing);
                Logout.Write(logType.Info, "(Network) <- Request Initialize complete");
            }
            #endregion REQUEST-END
            return request;
        }
    }
}
