namespace FingertipDataAddin.WebClient
{
    /// <summary>
    /// LoginService.login 的返回：用户名和用户的“我的报表”目录 id。
    /// </summary>
    public class LoginResult
    {
        public string userName;
        public string userFolderId;
    }
}
