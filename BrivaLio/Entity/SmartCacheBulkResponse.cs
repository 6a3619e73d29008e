namespace BrivaLio.Entity
{
    /// <summary>
    /// The whole SmartCache as text: one "id Seperator fqdn" line a row.
    /// </summary>
    public class SmartCacheBulkResponse
    {
        public string Csv { get; set; }

        /// <summary>
        /// Placed between the id and the fqdn of each row, not between rows.
        /// </summary>
        public string Seperator { get; set; }
    }
}
