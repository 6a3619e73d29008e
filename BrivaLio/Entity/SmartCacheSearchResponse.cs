namespace BrivaLio.Entity
{
    using System.Collections.Generic;

    /// <summary>
    /// Incremental SmartCache changes: Operation 3 deletes the row with SmartCacheId, any other
    /// operation puts fqdn under that id.
    /// </summary>
    public class SmartCacheSearchResponse
    {
        public List<SmartCacheSearchItem> Items { get; set; }
    }

    public class SmartCacheSearchItem
    {
        public int Operation { get; set; }

        public long SmartCacheId { get; set; }

        public string fqdn { get; set; }
    }
}
