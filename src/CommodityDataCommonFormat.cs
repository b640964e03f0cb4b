namespace Torritix.TechHub.Common
{
    /// <summary>Telemetry data collected for one device.</summary>
    public class CommodityDataCommonFormat
    {
        public string ItemId { get; set; } = string.Empty;
        /// <summary>
        /// This is get-only, so callers fill it key by key.
        /// </summary>
        public Dictionary<string, object> Values { get; } = [];
    }
}
