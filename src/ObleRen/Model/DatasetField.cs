using FingertipDataAddin.WebClient;

namespace ObleRen.Model
{
    /// <summary>
    /// A dataset field bound to a cell, kept in the cell's ID as JSON.
    /// </summary>
    public class DatasetField
    {
        public Field Field { get; set; }
        public ResObject BizView { get; set; }
    }

    public class Field
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Alias { get; set; }
    }

    /// <summary>
    /// 服务器资源（业务视图）
    /// </summary>
    public class ResObject
    {
        public ResObject(ICatalogElement element)
        {
            Id = element.id;
            Name = element.name;
            Alias = element.alias;
        }

        public string Id { get; set; }
        public string Name { get; set; }
        public string Alias { get; set; }
    }
}
