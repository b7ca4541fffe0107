using Newtonsoft.Json.Linq;

namespace FingertipDataAddin.WebClient
{
    /// <summary>
    /// 服务器的资源目录服务（className CatalogService）。
    /// </summary>
    public class CatalogService
    {
        private const string ServiceName = "CatalogService";
        private readonly WebConnect conn;

        public CatalogService(WebConnect conn)
        {
            this.conn = conn;
        }

        /// <summary>
        /// Null when there is no node with that id (or id is null).
        /// </summary>
        public ICatalogElement getCatalogElementById(string id)
        {
            return RemoteInvoker.InvokeMethod<ICatalogElement>(conn, ServiceName, "getCatalogElementById", id);
        }

        public ICatalogElement[] getChildElements(string parentId)
        {
            return RemoteInvoker.InvokeMethod<ICatalogElement[]>(conn, ServiceName, "getChildElements", parentId) ?? new ICatalogElement[0];
        }

        /// <summary>
        /// Removes the node and everything under it.
        /// </summary>
        public void deleteCatalogElement(string id)
        {
            RemoteInvoker.InvokeMethod<object>(conn, ServiceName, "deleteCatalogElement", id);
        }

        /// <summary>
        /// Creates a node (name, alias, desc, type, extended of element) under parentId and
        /// returns the id the server gives it.
        /// </summary>
        public string createCatalogElement(string parentId, ICatalogElement element)
        {
            return RemoteInvoker.InvokeMethod<string>(conn, ServiceName, "createCatalogElement", parentId, JObject.FromObject(element));
        }

        /// <summary>
        /// Replaces name, alias and desc of the node element.id.
        /// </summary>
        public void updateCatalogElement(ICatalogElement element)
        {
            RemoteInvoker.InvokeMethod<object>(conn, ServiceName, "updateCatalogElement", JObject.FromObject(element));
        }

        /// <summary>
        /// Calls any CatalogService method, e.g. updateCatalogNode(id, alias, extended).
        /// </summary>
        public object InvokeMethod(string methodName, params object[] methodParams)
        {
            return RemoteInvoker.InvokeMethod(conn, ServiceName, methodName, methodParams);
        }
    }
}
