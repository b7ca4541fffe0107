using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace FingertipDataAddin.WebClient
{
    /// <summary>
    /// 服务器的指尖数据模板与收藏服务（className FingertipDataReportService）。
    /// </summary>
    public class FingertipDataReportService
    {
        private const string ServiceName = "FingertipDataReportService";
        private readonly WebConnect conn;

        public FingertipDataReportService(WebConnect conn)
        {
            this.conn = conn;
        }

        /// <summary>
        /// The current user's favourites under the template root nodeId.
        /// </summary>
        public List<ICatalogElement> getFavoriteICatalogElements(string nodeId)
        {
            return RemoteInvoker.InvokeMethod<List<ICatalogElement>>(conn, ServiceName, "getFavoriteICatalogElements", nodeId) ?? new List<ICatalogElement>();
        }

        public FingertipDataTemplate getFingertipDataChartTemplate(string id)
        {
            return RemoteInvoker.InvokeMethod<FingertipDataTemplate>(conn, ServiceName, "getFingertipDataChartTemplate", id);
        }

        /// <summary>
        /// template.id null creates a template (named by its alias) under parentId, otherwise the
        /// template template.id is updated; a null template or thumb keeps the old bytes. Returns
        /// the template's id.
        /// </summary>
        public string saveFingertipDataTemplate(string parentId, FingertipDataTemplate template)
        {
            return RemoteInvoker.InvokeMethod<string>(conn, ServiceName, "saveFingertipDataTemplate", parentId, JObject.FromObject(template));
        }

        public void addFavorite(FingerTipsDataFavorite favorite)
        {
            RemoteInvoker.InvokeMethod<object>(conn, ServiceName, "addFavorite", JObject.FromObject(favorite));
        }

        public void deleteFavorite(string resid)
        {
            RemoteInvoker.InvokeMethod<object>(conn, ServiceName, "deleteFavorite", resid);
        }
    }
}
