// Stand-in for the native storage diagnostics engine (a device), which this machine does not have.
// Its devices come from the environment variable STORAGE_DIAG_DEVICES, as `itemId=RESULT;...`,
// for example `0=PASS;1-UFS=PASS;RAID2=FAIL`: an id with -UFS is a UFS drive, one with RAID a RAID volume.

namespace Torritix.Common.DiagWrapper.Helper
{
    public enum COMMODITY_TYPE
    {
        STORAGE
    }

    /// <summary>A subtest that the engine can run.</summary>
    public record DIAGNOSTIC_INFO(string DiagTestName, string DiagId, int SubTestId, string REKey, bool IsSelected, string DiagTestKey);

    /// <summary>A progress report of a running subtest.</summary>
    public class RunTestCallbackData
    {
        public int PercentageComplete { get; set; }
        public string ErrorCode { get; set; } = string.Empty;
        public string ErrorCodeDesc { get; set; } = string.Empty;
    }

    public delegate void RunTestCallback(RunTestCallbackData callbackData);

    public interface IDiagWrapperHelper
    {
        List<string> GetValidItemIds();
        List<DIAGNOSTIC_INFO> GetDiagnostics(string testName, COMMODITY_TYPE commodityType, string itemId);
        Tuple<string, string, List<string>> RunSubTest(int subTestId, string itemId, RunTestCallback callback);
        void SetCancelFlag(bool cancel);
    }

    public class StorageDiagWrapperHelper : IDiagWrapperHelper
    {
        /// <summary>The engine's subtests, indexed by SubTestId.</summary>
        private static readonly DIAGNOSTIC_INFO[] SubTests =
        [
            new("Short DST Test", "D0401", 0, "Storage_ShortDST_D0401", false, "idiag.storage.test.shortdst"),
            new("Long DST Test", "D0407", 1, "Storage_LongDST_D0407", false, "idiag.storage.test.longdst"),
            new("SMART Wear level Test", "D0402", 2, "Storage_SmartWearLevel_D0402", false, "idiag.storage.test.smartwear"),
            new("WMI SMART Status Test", "D0403", 3, "Storage_WMISmartStatus_D0403", false, "idiag.storage.test.smartstatus"),
            new("Storage Controller PCI Status Test", "D0406", 4, "Storage_ControllerPCIStatus_D0406", false, "idiag.storage.test.raidcontrollerpci"),
            new("RAID Volume Health Check Test", "D0405", 5, "Storage_RAIDVolumeHealthCheck_D0405", false, "idiag.storage.test.raidhealth"),
            new("Storage Device Node Status Test", "D0404", 6, "Storage_DeviceNodeStatusCheck_D0404", false, "idiag.storage.test.raidnodestatus"),
            new("UFS Self Test", "D0421", 7, "Storage_UfsSelfTest_D0421", false, "idiag.storage.ufsselftest.test")
        ];

        private readonly Dictionary<string, string> _deviceResults = (Environment.GetEnvironmentVariable("STORAGE_DIAG_DEVICES") ?? string.Empty)
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(device => device.Split('='))
            .ToDictionary(device => device[0], device => device[1]);

        private volatile bool _cancel;

        public List<string> GetValidItemIds()
        {
            return _deviceResults.Keys.ToList();
        }

        public List<DIAGNOSTIC_INFO> GetDiagnostics(string testName, COMMODITY_TYPE commodityType, string itemId)
        {
            var isUfs = itemId.Contains("-UFS", StringComparison.OrdinalIgnoreCase);
            var isRaid = itemId.Contains("RAID");
            int[] subTestIds = testName switch
            {
                "Storage - Short DST Test" => isUfs ? [7] : isRaid ? [4, 5, 6] : [0, 2, 3],
                "Storage - Long DST Test" => isUfs || isRaid ? [] : [1],
                "Storage - UFS Self Test" => isUfs ? [7] : [],
                _ => []
            };
            return subTestIds.Select(subTestId => SubTests[subTestId]).ToList();
        }

        public Tuple<string, string, List<string>> RunSubTest(int subTestId, string itemId, RunTestCallback callback)
        {
            foreach (var percentageComplete in new[] { 25, 50, 75, 100 })
            {
                if (_cancel)
                {
                    return Tuple.Create("CANCEL", string.Empty, new List<string>());
                }
                callback(new RunTestCallbackData { PercentageComplete = percentageComplete });
            }
            return Tuple.Create(_deviceResults[itemId], string.Empty, new List<string>());
        }

        public void SetCancelFlag(bool cancel)
        {
            _cancel = cancel;
        }
    }
}
