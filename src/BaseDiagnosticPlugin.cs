using Torritix.TechHub.DiagnosticResults;

namespace Torritix.TechHub.Common.Utilities.BaseClasses
{
    /// <summary>Base of the TechHub diagnostic plug-ins that the DCF core loads.</summary>
    public abstract class BaseDiagnosticPlugin(string logId, Guid diagnosticId) : BaseDiagnostic(logId, diagnosticId)
    {
        /// <summary>The item ids of the devices that the diagnostic can test.</summary>
        public abstract List<string> GetItemIds(Guid diagnosticId);

        /// <summary>The diagnostic types that the device with the given item id supports.</summary>
        public abstract List<Enum> GetSupportedDiagnosticTypes(string itemId);

        /// <summary>Collects the telemetry data of the devices.</summary>
        public abstract List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken);

        /// <summary>
        /// Lists the item ids afresh; an item id no longer listed gets a no-device progress update and is left out.
        /// </summary>
        protected List<(string itemId, bool isSupported)> GetDeviceStatus(Guid datatypeGuid, List<string> itemIds,
            IProgress<ProgressUpdate>? progress, string testName, string testKey, int overallProgress)
        {
            // This lists with the plug-in's own id; datatypeGuid only goes into the log.
            var validItemIds = GetItemIds(_diagnosticId);
            var deviceStatus = new List<(string itemId, bool isSupported)>();
            foreach (var itemId in itemIds)
            {
                // The ids must match exactly, case included.
                if (validItemIds.Contains(itemId))
                {
                    // A device counts as supported if it has at least one diagnostic type.
                    // Unsupported devices are still kept, flagged false.
                    deviceStatus.Add((itemId, GetSupportedDiagnosticTypes(itemId).Count > 0));
                }
                else
                {
                    _log.Error($"No device {itemId} for datatype {datatypeGuid}");
                    SendNoDeviceProgressUpdate(progress, testName, testKey, itemId, overallProgress);
                }
            }
            // The order follows the request, and duplicate requested ids stay duplicated.
            return deviceStatus;
        }
    }
}
