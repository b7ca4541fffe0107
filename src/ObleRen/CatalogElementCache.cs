using System.Collections.Generic;
using FingertipDataAddin.WebClient;

namespace ObleRen
{
    /// <summary>
    /// Catalog nodes by id and the children of each parent id. While Cached is false the add-in
    /// asks the server.
    /// </summary>
    public class CatalogElementCache
    {
        public bool Cached { get; set; }
        public Dictionary<string, ICatalogElement> NodeDict { get; } = new Dictionary<string, ICatalogElement>();
        public Dictionary<string, List<ICatalogElement>> Trees { get; } = new Dictionary<string, List<ICatalogElement>>();
    }
}
