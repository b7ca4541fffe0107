/*
 * Builds an HttpWebRequest for a URL with a fixed browser-like user agent. The second overload
 * also attaches a cookie container, so the session cookies held there are sent and updated with
 * each request.
 */
using System.Net;

namespace FingertipDataAddin.Util
{
    /// <summary>
    /// Creates the requests that RemoteInvoker sends to the server.
    /// </summary>
    public static class HttpWebRequestUtil
    {
        public static HttpWebRequest CreateWebRequest(string url)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = "Mozilla/4.0 (compatible; MSIE 8.0; Windows NT 6.1)";
            return req;
        }

        public static HttpWebRequest CreateWebRequest(CookieContainer cookieContainer, string url)
        {
            HttpWebRequest req = CreateWebRequest(url);
            req.CookieContainer = cookieContainer;
            return req;
        }
    }
}
