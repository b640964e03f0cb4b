using Torritix.Common.DiagWrapper.Helper;

using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Utilities.BaseClasses;
using Torritix.TechHub.Common.Utilities.Extensions;
using Torritix.TechHub.Common.Utilities.Helpers;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Sdk.Common.Utilities;

using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Torritix.TechHub.Plugins
{
    /// <summary>
    /// Storage diagnostics allows the dppApp to request to execute storage diagnostics
    /// </summary>
    [Plugin(
    "{5fdc15fe-2fc1-442f-93d7-e48d0864cef0}",
        "Storage Diagnostics Plugin",
        Version = "1.0.0.0",
        Description = "Run Storage diagnostic tests")
    ]
    public class StorageDiagnostic : BaseDiagnosticPlugin
    {
        private new const string Id = "{5fdc15fe-2fc1-442f-93d7-e48d0864cef0}";
        private new const string Name = "Storage Diagnostics Plugin";
        private new const string LogId = "StrgDiag";
        private new const string Version = "1.0.0.0";
        private new const string Description = "Run Storage diagnostic tests";

        private readonly Lazy<IStorageInfoRetriever> _retriever;

        /// <summary>Initializes a new instance of the <see cref="StorageDiagnostic"/> class.</summary>
        /// <remarks>Called by the DCF core and must remain public.</remarks>
        public StorageDiagnostic(IAgent agent)
            : base(LogId, StorageDiagnosticInfo.Guid)
        {
            // The retriever is created only when CollectData first needs it.
            _retriever = new Lazy<IStorageInfoRetriever>(() =>
            {
                return new StorageInfoRetriever(_log);
            });

            _log.Verbose("Constructed StorageDiagnostic");
        }

        internal const string CollectErrorMessage = "Failure executing the Storage Telemetry Data Collection.";

        private enum StorageTests
        {
            ShortDst,
            LongDst,
            SmartWearLevel,
            WmiSmartStatus,
            ControllerPciStatus,
            RaidHealthCheck,
            DeviceNodeStatus,
            UfsSelfTest
        }

        private ItemIdMapper? _mapper;

        private class ItemIdMapper
        {
            private readonly IDiagWrapperHelper _wrapperHelper;
            private readonly Dictionary<string, string> _itemIdMap;

            public ItemIdMapper(IDiagWrapperHelper wrapperHelper)
            {
                _wrapperHelper = wrapperHelper;
                _itemIdMap = CreateItemIdMap();
            }

            private Dictionary<string, string> CreateItemIdMap()
            {
                // Keys are "Disk_" plus the raw id with everything from "-UFS" onward removed;
                // values keep the raw id. Distinct removes only identical raw ids. Two raw ids
                // that reduce to the same key make ToDictionary throw ArgumentException.
                return _wrapperHelper.GetValidItemIds()
                    .Distinct()
                    .ToDictionary(
                        itemId => itemId.Contains("-UFS") ? "Disk_" + itemId[..itemId.IndexOf("-UFS", StringComparison.OrdinalIgnoreCase)] : "Disk_" + itemId,
                        itemId => itemId
                    );
            }

            public static string GetUfsMappedItemId(string itemId)
            {
                if (!itemId.Contains("-UFS"))
                {
                    return itemId;
                }

                return itemId[..itemId.IndexOf("-UFS", StringComparison.Ordinal)] ?? "";
            }

            public List<string> GetValidItemIds()
            {
                return _itemIdMap.Keys.ToList();
            }

            public string GetItemIdMappedValue(string dtpItemId)
            {
                // An id not produced by GetValidItemIds throws instead of returning null.
                return _itemIdMap.TryGetValue(dtpItemId, out var diagItemId)
                    ? diagItemId
                    : throw new InvalidOperationException($"Invalid DTP item id {dtpItemId}");
            }
        }

        private IDiagWrapperHelper? _storageWrapper;
        /// <summary>
        /// The wrapper is created on first use and the same instance is kept afterwards.
        /// </summary>
        private IDiagWrapperHelper StorageWrapper => LazyInitializer.EnsureInitialized(ref _storageWrapper, () => new StorageDiagWrapperHelper());

        internal const string ErrorMessage = "Failure during Storage diagnostics";
        private bool _hasExceptionOccured = false;
        private int _numStorageSubTests;
        private int? lastOverallProgressReported = 0;

        public override List<Enum> GetSupportedDiagnosticTypes(string itemId)
        {
            // Before GetItemIds has built the mapper, the raw id is used with any "-UFS" suffix
            // removed. Once the mapper exists, an unknown id throws.
            var diagItemId = _mapper?.GetItemIdMappedValue(itemId) ?? ItemIdMapper.GetUfsMappedItemId(itemId);
            // UFS devices support only the short DST test.
            if (diagItemId?.Contains("-UFS", StringComparison.OrdinalIgnoreCase) ?? false)
            {
                return [StorageDiagnosticType.STORAGE_DIAGNOSTIC_TYPE__SHORT_DST_TEST];
            }
            else
            {
                return [
                    StorageDiagnosticType.STORAGE_DIAGNOSTIC_TYPE__SHORT_DST_TEST,
                    StorageDiagnosticType.STORAGE_DIAGNOSTIC_TYPE__LONG_DST_TEST
                ];
            }
        }

        #region public methods

        /// <inheritdoc />
        public override List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken)
        {
            return _retriever.Value.CollectData(cancellationToken);
        }

        /// <summary>This method fetches all storage diagnostic item ids.</summary>
        /// <param name="diagnosticId">The diagnostic id.</param>
        /// <returns>
        /// The item ids of the storage devices available for this component.
        /// </returns>
        public override List<string> GetItemIds(Guid diagnosticId)
        {
            // The mapper is rebuilt on every call. Diagnostic methods look up device ids through
            // it, so this must run first.
            _mapper = new(StorageWrapper);
            return _mapper.GetValidItemIds();
        }

        #endregion // public methods

        #region Diagnostic methods

        /// <summary>
        /// Disk Diagnostic - perform short DST test run for all Disk drives on the system.
        /// </summary>
        [BaseDiagnostic.DiagnosticMethodAttribute]
        private async Task<List<DiagnosticsDatatypeItem<StorageDiagnosticResult>>> RunStorageShortDSTDiagAsync(
            List<string> itemIDs, StorageDiagnosticArguments arguments, IProgress<ProgressUpdate> progress, CancellationToken cancellationToken)
        {
            var datatypeGuid = new StorageDiagnosticResult().Metadata.GetDatatypeGuid();
            var diagnosticType = arguments.GetDiagnosticType();
            var (testName, testKey) = GetTestName(diagnosticType);

            lastOverallProgressReported = 0;
            var deviceInfoList = GetDeviceStatus(datatypeGuid, itemIDs, progress, testName, testKey, 0);
            if (!deviceInfoList.Any())
            {
                return new List<DiagnosticsDatatypeItem<StorageDiagnosticResult>>();
            }

            var results = new List<DiagnosticsDatatypeItem<StorageDiagnosticResult>>();
            // The index is 1-based so that deviceIndex == totalDeviceCount identifies the last
            // device in RunStorageTestAsync.
            int deviceIndex = 1;
            int totalDeviceCount = deviceInfoList.Count();
            foreach (var deviceInfo in deviceInfoList)
            {
                var diagItemId = _mapper?.GetItemIdMappedValue(deviceInfo.itemId);
                // A UFS self test is only valid for devices whose mapped id contains UFS (any
                // case). Other devices are reported as having no device.
                if ((diagnosticType == StorageDiagnosticType.STORAGE_DIAGNOSTIC_TYPE__UFS_SELF_TEST) && !diagItemId.Contains("UFS", StringComparison.OrdinalIgnoreCase))
                {
                    _log.Error($"Invalid DiagType {diagnosticType} from {arguments.DiagConsumer} for the Device {deviceInfo.itemId}, diagnostic Id {diagItemId}");
                    // A skipped device still advances progress to its share of all devices. For
                    // example, device 2 of 4 gives 50.
                    SendNoDeviceProgressUpdate(progress, testName, testKey, deviceInfo.itemId, (int)(deviceIndex * 100.00 / totalDeviceCount));
                    deviceIndex++;
                    continue;
                }

                if (deviceInfo.isSupported)
                {
                    results.Add(new(await RunStorageTestAsync(arguments, deviceInfo.itemId, progress, deviceIndex, totalDeviceCount, cancellationToken), deviceInfo.itemId, DateTimeOffset.UtcNow));
                }
                else
                {
                    SendNoDeviceProgressUpdate(progress, testName, testKey, deviceInfo.itemId, (int)(deviceIndex * 100.00 / totalDeviceCount));
                }
                deviceIndex++;
            }

            return results;
        }

        /// <summary>
        /// Only short DST, long DST and UFS self test have names. Any other type throws
        /// ArgumentException.
        /// </summary>
        private (string testName, string testKey) GetTestName(StorageDiagnosticType diagnosticType)
        {
            return diagnosticType switch
            {
                StorageDiagnosticType.STORAGE_DIAGNOSTIC_TYPE__SHORT_DST_TEST => ("Storage - Short DST Test", "idiag.storage.short.test"),
                StorageDiagnosticType.STORAGE_DIAGNOSTIC_TYPE__LONG_DST_TEST => ("Storage - Long DST Test", "idiag.storage.long.test"),
                StorageDiagnosticType.STORAGE_DIAGNOSTIC_TYPE__UFS_SELF_TEST => ("Storage - UFS Self Test", "idiag.storage.ufsselftest.test"),
                _ => throw new ArgumentException($"Invalid {diagnosticType}")
            };
        }

        private List<DIAGNOSTIC_INFO> GetStorageSubtestDiagnosticsCompleteList()
        {
            // The third argument matches the position of the test in StorageTests (ShortDst 0 ...
            // UfsSelfTest 7), not the order of this list. This list is used only to describe
            // requested subtests that will not run.
            return [
                new DIAGNOSTIC_INFO("Short DST Test", "D0401", 0, "Storage_ShortDST_D0401", false, "idiag.storage.test.shortdst"),
                new DIAGNOSTIC_INFO("SMART Wear level Test", "D0402", 2, "Storage_SmartWearLevel_D0402", false, "idiag.storage.test.smartwear"),
                new DIAGNOSTIC_INFO("WMI SMART Status Test", "D0403", 3, "Storage_WMISmartStatus_D0403", false, "idiag.storage.test.smartstatus"),
                new DIAGNOSTIC_INFO("Long DST Test", "D0407", 1, "Storage_LongDST_D0407", false, "idiag.storage.test.longdst"),
                new DIAGNOSTIC_INFO("Storage Device Node Status Test", "D0404", 6, "Storage_DeviceNodeStatusCheck_D0404", false, "idiag.storage.test.raidnodestatus"),
                new DIAGNOSTIC_INFO("RAID Volume Health Check Test", "D0405", 5, "Storage_RAIDVolumeHealthCheck_D0405", false, "idiag.storage.test.raidhealth"),
                new DIAGNOSTIC_INFO("Storage Controller PCI Status Test", "D0406", 4, "Storage_ControllerPCIStatus_D0406", false, "idiag.storage.test.raidcontrollerpci"),
                new DIAGNOSTIC_INFO("UFS Self Test", "D0421", 7, "Storage_UfsSelfTest_D0421", false, "idiag.storage.ufsselftest.test")
            ];
        }

        private async Task<StorageDiagnosticResult> RunStorageTestAsync(StorageDiagnosticArguments arguments, string itemId, IProgress<ProgressUpdate>? progress, int deviceIndex, int totalDeviceCount, CancellationToken cancellationToken)
        {
            var diagnosticType = arguments.GetDiagnosticType();
            var result = new StorageDiagnosticResult
            {
                DiagnosticType = diagnosticType,
                OverallResult = new DiagnosticResult
                {
                    Iteration = 1,
                    TotalIterations = 1,
                    Result = false,
                    ResultString = GetMappedResultKey(ResultType.NotRun)
                }
            };

            var (testName, testKey) = GetTestName(diagnosticType);
            var progressData = new ProgressUpdate
            {
                OverallProgress = lastOverallProgressReported,
                Progress = 0,
                StartTime = Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow),
                TestName = testName,
                TestKey = testKey,
                ErrorCodeDescription = string.Empty,
                Duration = null,
                Result = ResultType.NotRun,
                ResultKey = GetMappedResultKey(ResultType.NotRun),
                DeviceId = itemId,
                StatusCode = string.Empty
            };

            // If the token is already cancelled before the work starts, Task.Run does not run the
            // lambda and the await throws OperationCanceledException.
            return await Task.Run(() =>
            {
                // A running subtest is told to stop through the wrapper's cancel flag. Disposing
                // the registration at the end of the lambda stops later cancellations from
                // touching the wrapper.
                using var registration = cancellationToken.Register(() => StorageWrapper.SetCancelFlag(true));
                float percentComplete = 0;
                var resultKeysList = new List<string>();
                try
                {
                    _log.Debug($"{nameof(StorageDiagnostic)}: Starting execution of {nameof(RunStorageTestAsync)}: {percentComplete}% done");

                    int counter = 0;
                    RunTestCallback callback = callbackData =>
                    {
                        progressData.Progress = callbackData.PercentageComplete;
                        progressData.StatusCode = callbackData.ErrorCode;
                        progressData.ErrorCodeDescription = callbackData.ErrorCodeDesc;
                        if (progressData.Progress != 100 && _numStorageSubTests > 0)
                        {
                            //we can calculate the overall progress, knowing the number of subtests
                            progressData.OverallProgress = lastOverallProgressReported + ((counter - 1) * 100 + progressData.Progress) / (_numStorageSubTests * totalDeviceCount);
                        }
                        // Clone so receivers do not see later changes to the shared progressData.
                        progress?.Report(progressData.Clone());
                        _log.Debug($"{nameof(StorageDiagnostic)}: Completed execution of {nameof(RunStorageTestAsync)}: {progressData.OverallProgress}% done");
                    };

                    var diagItemId = _mapper?.GetItemIdMappedValue(itemId);

                    var diagnosticInfoList = StorageWrapper.GetDiagnostics(testName, COMMODITY_TYPE.STORAGE, diagItemId);
                    // The callback reads this count, so it must be set before any subtest runs.
                    _numStorageSubTests = diagnosticInfoList.Count;

                    //filtering diagnosticInfoList based on subTests from arguments
                    if (arguments.SubTests?.Count > 0)
                    {
                        diagnosticInfoList = diagnosticInfoList.Where(x => arguments.SubTests.Any(y => string.Equals(y.Key, x.DiagTestKey, StringComparison.OrdinalIgnoreCase))).ToList();
                        // Recount after filtering so the callback divides by the subtests that
                        // will actually run.
                        _numStorageSubTests = diagnosticInfoList.Count;
                        _log.Info($"Applied filter on the SubTests. Supported SubTests count = {_numStorageSubTests}");


                        var completeDiagInfos = this.GetStorageSubtestDiagnosticsCompleteList();

                        // Every requested subtest that will not run adds a Skipped key and a
                        // not-supported update. Unknown keys are reported generically; known ones
                        // use the name, key and REKey from the complete list.
                        foreach (var subTestInfo in arguments.SubTests)
                        {
                            if (!diagnosticInfoList.Any(s => string.Equals(s.DiagTestKey, subTestInfo.Key, StringComparison.OrdinalIgnoreCase)))
                            {
                                var notApplicableDiagInfos = completeDiagInfos.Where(s => string.Equals(s.DiagTestKey, subTestInfo.Key, StringComparison.OrdinalIgnoreCase));
                                resultKeysList.Add(GetMappedResultKey(ResultType.Skipped));
                                if (!notApplicableDiagInfos.Any())
                                {
                                    SendNotSupportedProgressUpdate(progress, "NotApplicable", subTestInfo.Key, "NotSupported", "NotApplicable");
                                }
                                else
                                {
                                    // RAID in the id (case-sensitive) takes precedence over the
                                    // non-UFS reason.
                                    var reason = diagItemId.Contains("RAID") ? "Drive is configured in RAID mode" :
                                        (!diagItemId.Contains("UFS", StringComparison.OrdinalIgnoreCase) && diagnosticType == StorageDiagnosticType.STORAGE_DIAGNOSTIC_TYPE__UFS_SELF_TEST) ? "The Drive is not a UFS drive" : "Not Supported";
                                    SendNotSupportedProgressUpdate(progress, notApplicableDiagInfos.ElementAt(0).DiagTestName, notApplicableDiagInfos.ElementAt(0).DiagTestKey, reason, notApplicableDiagInfos.ElementAt(0).REKey);
                                }
                            }
                        }
                    }

                    // With nothing to run, a single Skipped key makes the overall result get
                    // evaluated instead of staying NotRun.
                    if (diagnosticInfoList.Count == 0)
                    {
                        //no subtests found to run
                        resultKeysList.Add(GetMappedResultKey(ResultType.Skipped));
                        SendNotSupportedProgressUpdate(progress, testName, testKey, "NotSupported", " ");
                    }

                    foreach (DIAGNOSTIC_INFO diagnosticInfo in diagnosticInfoList)
                    {
                        counter++;
                        // progressData is reused across subtests, so the previous subtest's
                        // result, duration and progress are reset before the start report.
                        progressData.StartTime = Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow);
                        progressData.TestName = diagnosticInfo.DiagTestName;
                        progressData.TestKey = diagnosticInfo.DiagTestKey;
                        progressData.StatusCode = diagnosticInfo.DiagId;
                        progressData.REKey = diagnosticInfo.REKey;
                        progressData.Progress = 0;
                        progressData.Result = default;
                        progressData.Duration = null;
                        progress?.Report(progressData.Clone());

                        // Once cancellation is requested, the remaining subtests are not started
                        // and are recorded as Cancelled.
                        if (!cancellationToken.IsCancellationRequested)
                        {
                            var item = StorageWrapper.RunSubTest(diagnosticInfo.SubTestId, diagItemId, callback);
                            progressData.Result = GetMappedResultType(item.Item1);
                        }
                        else
                        {
                            progressData.Result = ResultType.Cancelled;
                        }

                        progressData.ResultKey = GetMappedResultKey(progressData.Result);
                        resultKeysList.Add(progressData.ResultKey);

                        // Subtracting two protobuf Timestamps yields a Duration.
                        progressData.Duration = Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow) - progressData.StartTime;
                        progressData.StatusCode = diagnosticInfo.DiagId;
                        progressData.Progress = 100;

                        // Overall progress once a subtest finishes. For example, with counter 1, 4
                        // subtests and 2 devices, this gives 0 + (int)(1 / 8.0 * 100) = 12.
                        // Rounding down can leave the last device short of 100.
                        progressData.OverallProgress = lastOverallProgressReported + (int)((double)counter / (diagnosticInfoList.Count * totalDeviceCount) * 100);

                        if (counter == diagnosticInfoList.Count)
                        {
                            // A non-last device is marked completed after its final subtest. The
                            // last device is marked here only if it already reached 100; otherwise
                            // the finally block does it.
                            if ((deviceIndex < totalDeviceCount) || (progressData.OverallProgress == 100))
                            {
                                progressData.IsDiagnosticCompleted = true;
                            }

                        }

                        progress?.Report(progressData.Clone());
                    }
                    counter = 0;
                    // This device's final total becomes the base for the next device.
                    // RunStorageShortDSTDiagAsync resets it to 0 for each run.
                    lastOverallProgressReported = progressData.OverallProgress;
                }
                catch (Exception e)
                {
                    // After a failure, progress jumps to this device's share of all devices. For
                    // example, device 1 of 4 gives 25.
                    lastOverallProgressReported = (int)(deviceIndex / ((double)totalDeviceCount) * 100);
                    _hasExceptionOccured = true;
                    progressData.ErrorCodeDescription = "Storage Diagnostic Failed: " + e.Message;
                    _log.Error(ErrorMessage)
                        .Debug(progressData.ErrorCodeDescription);
                }
                finally
                {
                    // On the last device, rounding can leave the total short of 100. For example,
                    // 3 devices with one subtest each give 33, 66 and then 99. This forces 100 and
                    // marks the run completed.
                    if (deviceIndex == totalDeviceCount && (progressData.OverallProgress != 100) && !_hasExceptionOccured)
                    {
                        progressData.OverallProgress = 100;
                        progressData.IsDiagnosticCompleted = true;
                        progress?.Report(progressData.Clone());
                    }
                    // If no result keys were collected, the overall result keeps its initial
                    // NotRun/false values.
                    if (resultKeysList.Count != 0 && !_hasExceptionOccured)
                    {
                        (result.OverallResult.ResultString, result.OverallResult.Result) = EvaluateOverallResult(resultKeysList);
                    }
                    if (_hasExceptionOccured)
                    {
                        progressData.OverallProgress = lastOverallProgressReported;
                        progressData.Result = ResultType.Failed;
                        progressData.ResultKey = GetMappedResultKey(progressData.Result);
                        progressData.IsDiagnosticCompleted = true;
                        progress?.Report(progressData.Clone());
                        (result.OverallResult.ResultString, result.OverallResult.Result) = EvaluateOverallResult(new List<string> { progressData.ResultKey });
                        // The flag is an instance field, so it is cleared here so the next device
                        // does not see this device's failure.
                        _hasExceptionOccured = false;
                    }
                    _log.Info($@"{nameof(StorageDiagnostic)}: Completed execution of {nameof(RunStorageTestAsync)}: {progressData.OverallProgress}% done with result {result.OverallResult.ResultString}");
                }
                return result;
            }, cancellationToken);
        }
        #endregion Diagnostic methods
    }
}
