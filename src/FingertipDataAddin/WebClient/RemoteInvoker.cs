/*
 * Calls server-side methods over HTTP: each call posts a class name, a method name and a JSON
 * argument array to the server's /vision/RMIServlet endpoint, then turns the JSON reply into a
 * typed result or a RemoteInvokerException. The public InvokeMethod overloads pack arguments into
 * a JArray and read the URL from the WebConnect. They then go through a wrapper that retries once
 * after a log-in check, and that wrapper calls InvokeMethod_, which does the POST. When EnableLog
 * is set, requests and responses are cut into UDP packets with a 24-byte header and sent to a
 * loopback port by BroadLog, and Decode parses one such packet back. The remaining methods are GET
 * download, stream copy, multipart upload and percent-encoding helpers. Timeouts, the encoding
 * name and the log flag are static and shared by every thread, while the log-in flag and the UDP
 * client are per thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net;
using System.IO;
using System.Threading;
using FingertipDataAddin.Util;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Specialized;

namespace FingertipDataAddin.WebClient
{
    /// <summary>
    /// Holds only static members, so its settings and the certificate callback apply to every
    /// caller in the application domain.
    /// </summary>
    public class RemoteInvoker
    {
        /// <summary>
        /// Encoding name passed to Encoding.GetEncoding for the form-encoded POST body and for the
        /// multipart upload; shared by all threads.
        /// </summary>
        public static string encode = "UTF-8";
        // A [ThreadStatic] initialiser runs on one thread only, so the flag is kept inverted and
        // every thread starts with the log-in check on.
        [ThreadStatic]
        private static bool skipCheckLogin;
        /// <summary>
        /// Setting this to false turns off the re-login check in CheckLogin for the current thread
        /// only.
        /// </summary>
        internal static bool IsCheckLogin { get { return !skipCheckLogin; } set { skipCheckLogin = !value; } }

        //HttpWebRequest的超时时间默认为3分钟（单位秒，与读写超时相同）
        private static int timeOut = 180;

        //HttpWebRequest的读写超时时间默认为0，即不设置读写超时时间
        private static int readWriteTimeout = 0;

        /// <summary>
        /// Each thread lazily gets its own client through the UdpClient property, so concurrent
        /// BroadLog calls never share a socket.
        /// </summary>
        [ThreadStatic]
        private static UdpClient _udpClient;
        /// <summary>
        /// Log packets go only to this port on the loopback address.
        /// </summary>
        private static IPEndPoint LocalPoint = new IPEndPoint(IPAddress.Loopback, 11001);

        /// <summary>
        /// Maximum payload bytes per log packet; with the 24-byte header a datagram is at most 2072
        /// bytes.
        /// </summary>
        private static int PackSize = 2048;

        /// <summary>
        /// Shared by all threads and advanced with Interlocked; BroadLog takes one value per
        /// message, so all packets of a message carry the same number.
        /// </summary>
        private static long Seq = 0;
        /// <summary>
        /// When true, InvokeMethod_ broadcasts each request and each parsed response through
        /// BroadLog.
        /// </summary>
        public static bool EnableLog = false;
        static RemoteInvoker()
        {
            // Replaces the certificate check for every HttpWebRequest in the application domain,
            // not only this class's: an HTTPS connection is accepted only when SslPolicyErrors is
            // None.
            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(delegate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors) { return sslPolicyErrors == SslPolicyErrors.None; });
        }

        private static UdpClient UdpClient
        {
            get
            {
                if (_udpClient == null)
                {
                    _udpClient = new UdpClient();
                }
                return _udpClient;
            }
        }

        /// <summary>
        /// Parses one datagram built by BroadLog, reading the big-endian header fields in the order
        /// BroadLog writes them. It returns null when the length field differs from the array size,
        /// when there is no payload (24 bytes or fewer), or when a field is invalid, for example a
        /// month of 13 that makes the DateTime constructor throw. The two length bytes are read
        /// before the try, so an array shorter than two bytes throws instead of returning null.
        /// </summary>
        public static LogMessage Decode(byte[] receiveBytes)
        {
            int index = 0;
            int length = (receiveBytes[index++] << 8) + receiveBytes[index++];
            if (length != receiveBytes.Length || length <= 24) return null;
            try
            {
                LogMessage message = new LogMessage();
                message.Length = length;
                message.Version = receiveBytes[index++];
                message.ThreadId = (receiveBytes[index++] << 24) + (receiveBytes[index++] << 16) + (receiveBytes[index++] << 8) + (receiveBytes[index++]);
                // The cast keeps large values positive: bytes 80 00 00 01 sum to a negative int,
                // and the UInt32 cast turns that into 2147483649.
                message.Seq = (UInt32)((receiveBytes[index++] << 24) + (receiveBytes[index++] << 16) + (receiveBytes[index++] << 8) + (receiveBytes[index++]));
                message.Count = (receiveBytes[index++] << 8) + (receiveBytes[index++]);
                // 1-based packet number from bytes 13-14; with Count, ThreadId and Seq it tells
                // which part of which message this is.
                message.PK = (receiveBytes[index++] << 8) + (receiveBytes[index++]);
                // Year and millisecond take two bytes each; month, day, hour, minute and second
                // take one byte each, in the local time the sender read.
                message.Time = new DateTime(receiveBytes[index++] * 256 + receiveBytes[index++], receiveBytes[index++], receiveBytes[index++], receiveBytes[index++], receiveBytes[index++], receiveBytes[index++], receiveBytes[index++] * 256 + receiveBytes[index++]);
                // Everything after the header is payload; a full packet carries PackSize bytes.
                message.Data = new byte[receiveBytes.Length - index];
                int j = 0;
                while (index < receiveBytes.Length)
                {
                    message.Data[j] = receiveBytes[index];
                    j++;
                    index++;
                }
                return message;
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// Sends message as UTF-8 to LocalPoint in ceil(n / PackSize) packets whose headers differ
        /// only in packet number and length. Example: a 5000-byte message gives count 3 and packets
        /// of 2072, 2072 and 928 bytes, numbered 1 to 3. An empty message sends no packet. Only the
        /// low 32 bits of seq and the low 16 bits of count and pack fit in the header.
        /// </summary>
        public static void BroadLog(string message, int version)
        {

            DateTime dt = DateTime.Now;
            byte[] messageBytes = UTF8Encoding.UTF8.GetBytes(message);
            // The buffer is reused for every packet; bytes left past packetLength from an earlier
            // packet are never sent, because Send is given packetLength.
            byte[] bytes = new byte[PackSize + 24];

            long seq = Interlocked.Increment(ref Seq);//保证消息内的Seq序号相同
            int count = messageBytes.Length / PackSize;
            if (messageBytes.Length % PackSize != 0) ++count;
            int index = 0;
            bytes[index++] = 0;//length
            bytes[index++] = 0;
            bytes[index++] = (byte)version;
            int threadId = Thread.CurrentThread.ManagedThreadId;
            bytes[index++] = (byte)(threadId >> 24);
            bytes[index++] = (byte)((threadId >> 16) & 0xFF);
            bytes[index++] = (byte)((threadId >> 8) & 0xFF);
            bytes[index++] = (byte)(threadId & 0xFF);

            bytes[index++] = (byte)(seq >> 24);
            bytes[index++] = (byte)((seq >> 16) & 0xFF);
            bytes[index++] = (byte)((seq >> 8) & 0xFF);
            bytes[index++] = (byte)(seq & 0xFF);

            bytes[index++] = (byte)((count >> 8) & 0xFF);
            bytes[index++] = (byte)(count & 0xFF);

            // Packet number slot, overwritten at offsets 13-14 inside the loop.
            bytes[index++] = 0x00;
            bytes[index++] = 0x00;

            // DateTime.Now is read once, so every packet of the message carries the same
            // timestamp.
            bytes[index++] = (byte)(dt.Year >> 8);
            bytes[index++] = (byte)(dt.Year & 0xFF);
            bytes[index++] = (byte)(dt.Month);
            bytes[index++] = (byte)(dt.Day);
            bytes[index++] = (byte)(dt.Hour);
            bytes[index++] = (byte)(dt.Minute);
            bytes[index++] = (byte)(dt.Second);
            bytes[index++] = (byte)(dt.Millisecond >> 8);
            bytes[index++] = (byte)(dt.Millisecond & 0xFF);

            int sent = 0;
            int pack = 1;

            while (sent < messageBytes.Length)
            {
                bytes[13] = (byte)((pack >> 8) & 0xFF);
                bytes[14] = (byte)(pack & 0xFF);

                index = 0;
                while (index < PackSize && sent < messageBytes.Length)
                {
                    bytes[24 + index] = messageBytes[sent];
                    ++index;
                    ++sent;
                }
                int packetLength = 24 + index;
                // The length covers the header plus this packet's payload; Decode rejects a
                // datagram whose length field differs from its size.
                bytes[0] = (byte)(packetLength >> 8);
                bytes[1] = (byte)(packetLength & 0xFF);
                UdpClient.Send(bytes, packetLength, LocalPoint);
                ++pack;
            }
        }

        /// <summary>
        /// Seconds. Negative values are ignored and 0 leaves the request's own Timeout;
        /// InvokeMethod_ applies it only to bodies under 1024 bytes.
        /// </summary>
        public static int TimeOut
        {
            get
            {
                return timeOut;
            }
            set
            {
                if (value >= 0)
                {
                    timeOut = value;
                }
            }
        }

        /// <summary>
        /// Seconds. Negative values are ignored; 0 leaves the request's ReadWriteTimeout as it was.
        /// </summary>
        public static int ReadWriteTimeout
        {
            get
            {
                return readWriteTimeout;
            }
            set
            {
                if (value >= 0)
                {
                    readWriteTimeout = value;
                }
            }
        }

        /// <summary>
        /// The name is not checked here; an unknown name makes Encoding.GetEncoding throw at the
        /// next InvokeMethod_ or postMultipartData call.
        /// </summary>
        public static void setEncode(string settingEncode)
        {
            encode = settingEncode;
        }

        /// <summary>
        /// Returns at once when the current thread turned the check off. Otherwise it asks the
        /// connection to check the log-in and throws a RemoteInvokerException carrying the resource
        /// message when that returns false.
        /// </summary>
        private static void CheckLogin(WebConnect conn)
        {
            if (!IsCheckLogin) return;
            if (!conn.CheckLogin(false))
            {
                throw new RemoteInvokerException
                {
                    ServerStackTrace = ObleRen.Resource.FingertipResource.RemoteInvoker_LoginError,
                };
            }
        }

        /// <summary>
        /// JArray.ToString produces indented JSON text; the server URL is read from the connection
        /// on every call.
        /// </summary>
        public static object InvokeMethod(WebConnect conn, string serviceName, string methodName, JArray paramArray)
        {
            return RemoteInvoker.InvokeMethod<object>(
                conn,
                conn.getServerInfo().serverURL,
                serviceName,
                methodName,
                paramArray.ToString()
                );
        }

        public static T InvokeMethod<T>(WebConnect conn, string serviceName, string methodName, JArray paramArray)
        {
            return RemoteInvoker.InvokeMethod<T>(
                conn,
                conn.getServerInfo().serverURL,
                serviceName,
                methodName,
                paramArray.ToString()
                );
        }

        /// <summary>
        /// Arrays are turned into nested JSON arrays with JArray.FromObject, so (5, new[] {"a",
        /// "b"}) becomes [5, ["a", "b"]]; other values are added as they are.
        /// </summary>
        public static object InvokeMethod(WebConnect conn, string serviceName, string methodName, params object[] methodParams)
        {
            //封装参数
            JArray paramArray = new JArray();
            for (int i = 0; i < methodParams.Length; i++)
            {
                object param = methodParams[i];
                if (param != null && param.GetType().IsArray)
                {
                    param = JArray.FromObject(param);
                }
                paramArray.Add(param);
            }

            return RemoteInvoker.InvokeMethod<object>(conn, conn.getServerInfo().serverURL, serviceName, methodName, paramArray.ToString());
        }

        /// <summary>
        /// Arrays go through the JArray constructor, which adds each element to a nested array,
        /// instead of through JArray.FromObject as in the object overload.
        /// </summary>
        public static T InvokeMethod<T>(WebConnect conn, string serviceName, string methodName, params object[] methodParams)
        {
            //封装参数
            JArray paramArray = new JArray();
            for (int i = 0; i < methodParams.Length; i++)
            {
                object param = methodParams[i];
                if (param != null && param.GetType().IsArray)
                    paramArray.Add(new JArray(param));
                else
                    paramArray.Add(param);
            }

            return RemoteInvoker.InvokeMethod<T>(conn, conn.getServerInfo().serverURL, serviceName, methodName, paramArray.ToString());
        }

        /// <summary>
        /// Any exception from the first attempt leads to CheckLogin and one more attempt, including
        /// a RemoteInvokerException for a non-zero retCode, so the remote method can run twice. An
        /// exception from CheckLogin or from the second attempt reaches the caller.
        /// </summary>
        private static T InvokeMethod<T>(WebConnect conn, string serviceUrl, string serviceName, string methodName, string paramInfo)
        {
            try
            {
                return InvokeMethod_<T>(
                    conn.CookieContainer,
                    serviceUrl,
                    serviceName,
                    methodName,
                    paramInfo,
                    conn.PluginType
                    );
            }
            catch (Exception)
            {
                //如果被踢，则再次登录，然后重新调用.
                CheckLogin(conn);
                return InvokeMethod_<T>(
                    conn.CookieContainer,
                    serviceUrl,
                    serviceName,
                    methodName,
                    paramInfo,
                    conn.PluginType
                    );
            }
        }

        /// <summary>
        /// Logs the request when enabled and posts it with cookies from the container. It reads the
        /// whole reply as UTF-8 JSON and returns the converted result, or throws when retCode is
        /// not "0". JObject.Parse throws when the reply is not a JSON object, and HTTP errors
        /// surface as WebException from GetResponse.
        /// </summary>
        private static T InvokeMethod_<T>(CookieContainer cookieContainer, string serviceUrl, string serviceName, string methodName, string paramInfo, string pluginType)
        {
            WebResponse response = null;
            HttpWebRequest req = null;
            if (EnableLog)
            {
                JObject json1 = new JObject();
                json1.Add("Type", "Request");
                JObject json2 = new JObject();
                json2.Add("serviceName", serviceName);
                json2.Add("methodName", methodName);
                json2.Add("paramInfo", paramInfo);
                json1.Add("Content", json2);
                BroadLog(json1.ToString(), 1);
            }
            try
            {

                //add param key of 'className' and 'methodName'
                String requestUrl = serviceUrl + "/vision/RMIServlet";

                byte[] bytes = null;

                req = HttpWebRequestUtil.CreateWebRequest(cookieContainer, requestUrl);
                // Only params is URL-encoded (HttpUtility.UrlEncode, UTF-8), so serviceName and
                // methodName must not contain & or = or they split into other form fields.
                String postData = "className=" + serviceName + "&methodName=" + methodName + "&params=" + System.Web.HttpUtility.UrlEncode(paramInfo);

                // The byte count in the configured encoding decides below whether the body stays
                // form-encoded.
                bytes = System.Text.Encoding.GetEncoding(encode).GetBytes(postData);
                req.ContentType = "application/x-www-form-urlencoded";
                // Above 500000 bytes the body is rebuilt as multipart/form-data with three UTF-8
                // text parts, and params is sent without URL-encoding; the boundary is the current
                // tick count in hex.
                if (bytes.Length > 500000)  // 用mutipart方式提交POST数据
                {
                    MemoryStream memStream = new MemoryStream();
                    var boundary = "---------------" + DateTime.Now.Ticks.ToString("x");
                    var beginBoundary = Encoding.ASCII.GetBytes("--" + boundary + "\r\n");
                    var endBoundary = Encoding.ASCII.GetBytes("--" + boundary + "--\r\n");
                    req.ContentType = "multipart/form-data; boundary=" + boundary;
                    // Each part begins with its own boundary line, so only the closing boundary is
                    // written after the three parts.
                    string headerTemplate = "--" + boundary + "\r\n"
                        + "Content-Disposition: form-data; name=\"{0}\"\r\n\r\n"
                        + "{1}\r\n";
                    string formitem = string.Format(headerTemplate, "className", serviceName);
                    byte[] formitembytes = Encoding.UTF8.GetBytes(formitem);
                    memStream.Write(formitembytes, 0, formitembytes.Length);
                    formitem = string.Format(headerTemplate, "methodName", methodName);
                    formitembytes = Encoding.UTF8.GetBytes(formitem);
                    memStream.Write(formitembytes, 0, formitembytes.Length);
                    formitem = string.Format(headerTemplate, "params", paramInfo);
                    formitembytes = Encoding.UTF8.GetBytes(formitem);
                    memStream.Write(formitembytes, 0, formitembytes.Length);
                    memStream.Write(endBoundary, 0, endBoundary.Length);
                    bytes = memStream.ToArray();
                }
                // Appends ";" and the plug-in type to the user agent that CreateWebRequest set.
                req.UserAgent = req.UserAgent + ";" + pluginType;
                // Example: TimeOut 180 sets 180000 ms; bodies of 1024 bytes or more keep the
                // request's existing Timeout.
                if (RemoteInvoker.TimeOut > 0 && bytes.Length < 1024)
                    req.Timeout = RemoteInvoker.TimeOut * 1000;

                if (RemoteInvoker.ReadWriteTimeout > 0)
                    req.ReadWriteTimeout = RemoteInvoker.ReadWriteTimeout * 1000;

                req.Method = "POST";
                req.ContentLength = bytes.Length;
                Stream reqStream = req.GetRequestStream();
                reqStream.Write(bytes, 0, bytes.Length);
                reqStream.Close();

                response = req.GetResponse();
                Stream s = response.GetResponseStream(); //获取目标资源的相应作为流
                BufferedStream myStream = new BufferedStream(s);
                // The whole reply is buffered in 20480-byte reads before decoding; it is always
                // decoded as UTF-8, whatever encode is set to.
                int readCount = 0;
                byte[] readBytes = new byte[20480];
                List<byte> receiveBytes = new List<byte>();
                while ((readCount = myStream.Read(readBytes, 0, readBytes.Length)) > 0)
                {
                    for (int i = 0; i < readCount; i++)
                    {
                        receiveBytes.Add(readBytes[i]);
                    }
                }
                string responseData = System.Text.Encoding.UTF8.GetString(receiveBytes.ToArray(), 0, receiveBytes.Count);
                JObject jsonResult = JObject.Parse(responseData);
                // If adding the parsed object to the log JSON fails, the raw reply text is logged
                // inside a hand-built wrapper instead.
                if (EnableLog)
                {
                    try
                    {
                        JObject json1 = new JObject();
                        json1.Add("Type", "Response");
                        json1.Add("Content", jsonResult);
                        BroadLog(json1.ToString(), 1);
                    }
                    catch (Exception)
                    {
                        string log = "{\"Type\":\"Response\",\"Content\"," + responseData + "}";
                        BroadLog(log, 1);
                    }
                }
                // Success is only a retCode that reads as the text "0". A missing result gives
                // default(T), null or zero; anything else is converted with ToObject<T>.
                if (jsonResult.Value<string>("retCode") == "0")
                {
                    JToken result = jsonResult.GetValue("result");
                    if (result == null)
                        return default(T);
                    return result.ToObject<T>();
                }
                else
                {
                    // Any other retCode becomes an exception carrying the server's stackTrace,
                    // detail and result as strings.
                    throw new RemoteInvokerException
                    {
                        ServerStackTrace = jsonResult.Value<string>("stackTrace"),
                        ServerDetail = jsonResult.Value<string>("detail"),
                        Result = jsonResult.Value<string>("result"),
                    };
                }
            }
            finally
            {
                // Runs whether the call returned or threw, closing the response and aborting the
                // request so the connection is released.
                if (response != null) response.Close();
                if (req != null) req.Abort();
            }
        }

        private static object InvokeMethod(CookieContainer cookieContainer, string serviceUrl, string serviceName, string methodName, string paramInfo, string pluginType)
        {
            return InvokeMethod_<object>(cookieContainer, serviceUrl, serviceName, methodName, paramInfo, pluginType);
        }

        /// <summary>
        /// Calls InvokeMethod_ directly with caller-supplied URL and JSON parameter text, so it
        /// skips the argument packing and the re-login retry.
        /// </summary>
        public static object InvokeMethodOld(CookieContainer cookieContainer, string serviceUrl, string serviceName, string methodName, string paramInfo, string pluginType)
        {
            return InvokeMethod_<object>(cookieContainer, serviceUrl, serviceName, methodName, paramInfo, pluginType);
        }

        /// <summary>
        /// Returns null for null input; the bytes are always ASCII, because every byte that is not
        /// a safe character is written as %xx or '+'.
        /// </summary>
        public static string UrlEncode(string str, Encoding e)
        {
            if (str == null)
            {
                return null;
            }
            return System.Text.Encoding.ASCII.GetString(UrlEncodeToBytes(str, e));
        }

        public static byte[] UrlEncodeToBytes(string str, Encoding e)
        {
            if (str == null)
            {
                return null;
            }
            byte[] bytes = e.GetBytes(str);
            return UrlEncodeBytesToBytesInternal(bytes, 0, bytes.Length, false);
        }

        /// <summary>
        /// Counts spaces and unsafe bytes first to size the output exactly. Example: "a b/" is 61
        /// 20 62 2F with one space and one unsafe byte, so the result has 4 + 2 = 6 bytes:
        /// "a+b%2f".
        /// </summary>
        private static byte[] UrlEncodeBytesToBytesInternal(byte[] bytes, int offset, int count, bool alwaysCreateReturnValue)
        {
            int unsafeCount = 0;
            int spaceCount = 0;
            for (int i = 0; i < count; i++)
            {
                char ch = (char)bytes[offset + i];
                if (ch == ' ')
                {
                    spaceCount++;
                }
                else if (!RemoteInvoker.IsSafe(ch))
                {
                    unsafeCount++;
                }
            }
            // When nothing needs encoding the input array itself is returned, not a copy.
            if (!alwaysCreateReturnValue && spaceCount == 0 && unsafeCount == 0)
            {
                return bytes;
            }
            // Each unsafe byte grows from one byte to three; a space stays one byte as '+'.
            byte[] expandedBytes = new byte[count + unsafeCount * 2];
            int pos = 0;
            for (int i = 0; i < count; i++)
            {
                byte b = bytes[offset + i];
                char ch = (char)b;

                if (RemoteInvoker.IsSafe(ch))
                {
                    expandedBytes[pos++] = b;
                }
                else if (ch == ' ')
                {
                    expandedBytes[pos++] = (byte)'+';
                }
                else
                {
                    expandedBytes[pos++] = (byte)'%';
                    expandedBytes[pos++] = (byte)RemoteInvoker.IntToHex((b >> 4) & 15);
                    expandedBytes[pos++] = (byte)RemoteInvoker.IntToHex(b & 15);
                }
            }
            return expandedBytes;
        }

        /// <summary>
        /// Compares ASCII codes only; bytes 128-255 cast to char fall outside every range and so
        /// are always percent-encoded.
        /// </summary>
        internal static bool IsSafe(char c)
        {
            // Letters, digits and the unreserved marks stay as they are, as System.Web's
            // UrlEncode keeps them.
            if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9'))
            {
                return true;
            }
            switch (c)
            {
                case '-':
                case '_':
                case '.':
                case '!':
                case '*':
                case '(':
                case ')':
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Maps 0-15 to lowercase hex digits: 2 gives '2' and 15 gives 'f', so 0x2F becomes "2f".
        /// Other values are not checked.
        /// </summary>
        internal static char IntToHex(int n)
        {
            if (n <= 9)
            {
                return (char)(n + '0');
            }
            return (char)(n - 10 + 'a');
        }

        /// <summary>
        /// Sends a bodyless request with the given method and copies the reply into stream when one
        /// is given. If GetResponse throws, response is still null, and the empty catch swallows
        /// the failing Close so the original exception reaches the caller.
        /// </summary>
        public static void HttpGet(CookieContainer cookieContainer, string requestUrl, string method, Stream stream = null)
        {
            WebResponse response = null;
            try
            {
                HttpWebRequest req = HttpWebRequestUtil.CreateWebRequest(cookieContainer, requestUrl);
                req.Method = method;
                response = req.GetResponse();
                if (stream != null)
                    CopyStream(response.GetResponseStream(), stream);
                req.Abort();
            }
            finally
            {
                try
                {
                    response.Close();
                }
                catch { }
            }
        }
        /// <summary>
        /// Same flow as HttpGet, but stream is required and always receives the reply body.
        /// </summary>
        public static void InvokeBIOfficeDownload(CookieContainer cookieContainer, string requestUrl, string method, Stream stream)
        {
            WebResponse response = null;
            try
            {
                HttpWebRequest req = HttpWebRequestUtil.CreateWebRequest(cookieContainer, requestUrl);
                req.Method = method;
                response = req.GetResponse();
                CopyStream(response.GetResponseStream(), stream);
                req.Abort();
            }
            finally
            {
                try
                {
                    response.Close();
                }
                catch { }
            }
        }

        /// <summary>
        /// Builds the request without a cookie container and attaches one only when supplied.
        /// </summary>
        public static void getBOFResource(string resourceUrl, Stream outputStream, CookieContainer cookieContainer = null)
        {
            WebResponse response = null;
            try
            {
                //创建目标资源的http请求
                HttpWebRequest req = HttpWebRequestUtil.CreateWebRequest(resourceUrl);
                if (cookieContainer != null)
                    req.CookieContainer = cookieContainer;

                req.Method = "GET"; //指定获取目标资源采用GET方式
                response = req.GetResponse();
                Stream s = response.GetResponseStream();  //获取目标资源的相应作为流
                CopyStream(s, outputStream);
                req.Abort();
            }
            finally
            {
                // response is still null when GetResponse threw; that exception reaches the caller.
                if (response != null) response.Close();
            }
        }

        /// <summary>
        /// Copies in 32 KB chunks (32 &lt;&lt; 10 = 32768) until Read returns 0; neither stream is
        /// flushed, closed or rewound.
        /// </summary>
        public static void CopyStream(Stream input, Stream output)
        {
            byte[] buffer = new byte[32 << 10];
            while (true)
            {
                int count = input.Read(buffer, 0, buffer.Length);
                if (count <= 0)
                    return;
                output.Write(buffer, 0, count);
            }
        }

        /// <summary>
        /// Builds the whole multipart body in memory: an opening boundary, the file part header and
        /// file bytes, then one text part per name, then the closing boundary. It posts that body
        /// and returns the reply text decoded with the configured encoding. nameValues must not be
        /// null, because its Keys are read directly.
        /// </summary>
        public static string postMultipartData(CookieContainer cookieContainer, string serviceUrl, string fileKeyName, string fileName, Stream fileStream, NameValueCollection nameValues)
        {
            string strResult;

            Stream memStream = new System.IO.MemoryStream();

            HttpWebRequest req = HttpWebRequestUtil.CreateWebRequest(cookieContainer, serviceUrl);
            // This local shadows the static encode field; it encodes the part headers and text
            // values and decodes the reply.
            Encoding encode = System.Text.Encoding.GetEncoding(RemoteInvoker.encode);

            var boundary = "---------------" + DateTime.Now.Ticks.ToString("x");
            var beginBoundary = Encoding.ASCII.GetBytes("--" + boundary + "\r\n");
            var endBoundary = Encoding.ASCII.GetBytes("--" + boundary + "--\r\n");
            req.Method = "POST";
            req.ContentType = "multipart/form-data; boundary=" + boundary;
            string headerTemplate = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\n"
                    + "Content-Type: application/octet-stream\r\n\r\n";
            string formitem = string.Format(headerTemplate, fileKeyName, fileName);
            byte[] formitembytes = encode.GetBytes(formitem);

            memStream.Write(beginBoundary, 0, beginBoundary.Length);
            memStream.Write(formitembytes, 0, formitembytes.Length);

            byte[] buffer = new byte[1024];
            int bytesRead = 0;
            // The whole file is copied into memory before anything is sent.
            while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) > 0)
            {
                memStream.Write(buffer, 0, bytesRead);
            }
            // Write footer
            string headerTemplate2 =
                    "--" + boundary + "\r\n"
                    + "Content-Disposition: form-data; name=\"{0}\"\r\n\r\n"
                    + "{1}\r\n";

            // Write name-value pair
            for (int i = 0; i < nameValues.Keys.Count; i++)
            {
                string key = nameValues.Keys.Get(i);
                // For a key with several values the NameValueCollection indexer joins them with
                // commas into a single part.
                var formDataSer = string.Format(headerTemplate2, key, nameValues[key]);
                if (i == 0)
                {
                    // The CRLF ends the file bytes before the first text part's boundary line.
                    formDataSer = "\r\n" + formDataSer;
                }
                byte[] formitembytesSer = encode.GetBytes(formDataSer);
                memStream.Write(formitembytesSer, 0, formitembytesSer.Length);
            }
            // With no text part, the CRLF still has to end the file bytes before the closing boundary.
            if (nameValues.Count == 0)
                memStream.Write(Encoding.ASCII.GetBytes("\r\n"), 0, 2);
            memStream.Write(endBoundary, 0, endBoundary.Length);

            // ContentLength comes from the fully buffered body, so it matches exactly the bytes
            // written next.
            req.ContentLength = memStream.Length;
            Stream reqStream = req.GetRequestStream();
            memStream.Position = 0;
            byte[] tempBuffer = new byte[memStream.Length];
            memStream.Read(tempBuffer, 0, tempBuffer.Length);
            memStream.Close();
            reqStream.Write(tempBuffer, 0, tempBuffer.Length);
            reqStream.Close();

            HttpWebResponse rsp = (HttpWebResponse)req.GetResponse();
            using (StreamReader reader = new StreamReader(rsp.GetResponseStream(), encode))
            {
                strResult = reader.ReadToEnd();
            }

            rsp.Close();
            req.Abort();

            return strResult;
        }
    }
}
