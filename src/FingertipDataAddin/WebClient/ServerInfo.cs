namespace FingertipDataAddin.WebClient
{
    /// <summary>
    /// 服务器信息：serverURL 是最近一次登录所用的地址，例如 http://127.0.0.1:8080。
    /// </summary>
    public class ServerInfo
    {
        public string serverURL;
    }
}
