using System;

namespace FingertipDataAddin.WebClient
{
    /// <summary>
    /// 服务器返回错误（retCode 不为 "0"）或无法恢复登录时抛出。
    /// </summary>
    public class RemoteInvokerException : Exception
    {
        public RemoteInvokerException()
        {
        }

        /// <summary>stackTrace of the server's answer.</summary>
        public string ServerStackTrace { get; set; }

        /// <summary>detail of the server's answer, the message meant for the user.</summary>
        public string ServerDetail { get; set; }

        /// <summary>result of the server's answer, an error code such as NOT_LOGIN.</summary>
        public string Result { get; set; }

        public override string Message
        {
            get
            {
                if (!string.IsNullOrEmpty(ServerDetail))
                    return ServerDetail;
                if (!string.IsNullOrEmpty(ServerStackTrace))
                    return ServerStackTrace;
                return base.Message;
            }
        }
    }
}
