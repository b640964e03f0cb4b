using Torritix.Client.Framework.Interfaces;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Plugins;
using Torritix.TechHub.Sdk.Common.Utilities;

using Xunit;

// The tests set the stand-in engine's devices through the environment, so they must not run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torritix.TechHub.Plugins.Tests
{
    public class StorageDiagnosticTests
    {
        private sealed class Agent : IAgent
        {
        }

        /// <summary>
        /// Keeps every update in arrival order and can run a callback synchronously inside Report,
        /// which lets a test act in the middle of a run.
        /// </summary>
        private sealed class ProgressRecorder(Action<ProgressUpdate>? onReport = null) : IProgress<ProgressUpdate>
        {
            public List<ProgressUpdate> Updates { get; } = [];

            public void Report(ProgressUpdate value)
            {
                Updates.Add(value);
                onReport?.Invoke(value);
            }
        }

        private static StorageDiagnostic CreatePlugin()
        {
            // Set before each plug-in is built, so every test starts from the same three devices.
            Environment.SetEnvironmentVariable("STORAGE_DIAG_DEVICES", "0=PASS;1-UFS=PASS;RAID2=FAIL");
            return new StorageDiagnostic(new Agent());
        }

        private static Task<List<DiagnosticsDatatypeItem<StorageDiagnosticResult>>> RunAsync(StorageDiagnostic plugin, int diagnosticType,
            List<string> itemIds, IProgress<ProgressUpdate> progress, List<SubTestInfo>? subTests = null, CancellationToken cancellationToken = default)
        {
            // SubTests defaults to null, meaning no filter is passed.
            var arguments = new StorageDiagnosticArguments { DiagnosticType = diagnosticType, DiagConsumer = "tests", SubTests = subTests };
            return plugin.RunDiagnosticAsync<StorageDiagnosticResult>(itemIds, arguments, progress, cancellationToken);
        }

        [Fact]
        public void GetItemIdsListsTheEngineDevices()
        {
            // The engine ids 0, 1-UFS and RAID2 are expected back as Disk_0, Disk_1 and
            // Disk_RAID2.
            Assert.Equal(["Disk_0", "Disk_1", "Disk_RAID2"], CreatePlugin().GetItemIds(StorageDiagnosticInfo.Guid));
        }

        [Fact]
        public void GetSupportedDiagnosticTypesGivesOnlyTheShortTestForUfsAndRefusesUnknownIds()
        {
            var plugin = CreatePlugin();
            plugin.GetItemIds(StorageDiagnosticInfo.Guid);

            Assert.Equal([StorageDiagnosticType.STORAGE_DIAGNOSTIC_TYPE__SHORT_DST_TEST, StorageDiagnosticType.STORAGE_DIAGNOSTIC_TYPE__LONG_DST_TEST],
                plugin.GetSupportedDiagnosticTypes("Disk_0"));
            Assert.Equal([StorageDiagnosticType.STORAGE_DIAGNOSTIC_TYPE__SHORT_DST_TEST], plugin.GetSupportedDiagnosticTypes("Disk_1"));
            // Disk_9 is not among the listed ids, and an InvalidOperationException is expected for
            // it.
            Assert.Throws<InvalidOperationException>(() => plugin.GetSupportedDiagnosticTypes("Disk_9"));
        }

        [Fact]
        public async Task ShortTestGivesOneResultPerDeviceWithProgressUpTo100()
        {
            var progress = new ProgressRecorder();

            var results = await RunAsync(CreatePlugin(), (int)StorageDiagnosticType.STORAGE_DIAGNOSTIC_TYPE__SHORT_DST_TEST, ["Disk_0", "Disk_1", "Disk_RAID2"], progress);

            Assert.Equal(["Disk_0", "Disk_1", "Disk_RAID2"], results.Select(item => item.ItemId));
            // RAID2 is configured as FAIL, so its overall result is false, with the key that
            // GetMappedResultKey builds for Failed.
            Assert.Equal([true, true, false], results.Select(item => item.Data.OverallResult.Result));
            Assert.Equal("idiag.result.failed", results[2].Data.OverallResult.ResultString);
            // A missing OverallProgress counts as 0. Comparing with the sorted copy checks that
            // the values never go down.
            var overallProgress = progress.Updates.Select(update => update.OverallProgress ?? 0).ToList();
            Assert.Equal(overallProgress.Order(), overallProgress);
            Assert.Equal(100, overallProgress.Max());
            Assert.True(progress.Updates[^1].IsDiagnosticCompleted);
            Assert.Equal(100, progress.Updates[^1].OverallProgress);
        }

        [Fact]
        public async Task UnknownDevicesAndUfsSelfTestOfPlainDisksAreSkippedWithoutResult()
        {
            var progress = new ProgressRecorder();

            var results = await RunAsync(CreatePlugin(), (int)StorageDiagnosticType.STORAGE_DIAGNOSTIC_TYPE__UFS_SELF_TEST, ["Disk_9", "Disk_0"], progress);

            Assert.Empty(results);
            Assert.Equal(["Disk_9", "Disk_0"], progress.Updates.Select(update => update.DeviceId));
            Assert.All(progress.Updates, update => Assert.Equal(ResultType.Skipped, update.Result));
        }

        [Fact]
        public async Task SubTestFilterRunsOnlyTheNamedSubTestsAndReportsTheOthersAsNotSupported()
        {
            var progress = new ProgressRecorder();
            List<SubTestInfo> subTests = [new() { Key = "IDIAG.storage.test.raidhealth" }, new() { Key = "Idiag.Storage.Test.ShortDst" }, new() { Key = "idiag.unknown" }];

            var results = await RunAsync(CreatePlugin(), (int)StorageDiagnosticType.STORAGE_DIAGNOSTIC_TYPE__SHORT_DST_TEST, ["Disk_RAID2"], progress, subTests);

            // Only the named RAID health subtest is expected to run and fail. The other RAID
            // subtests are neither run nor reported as skipped, which leaves exactly two skipped
            // updates.
            Assert.Equal(["idiag.storage.test.raidhealth"], progress.Updates.Where(update => update.Result == ResultType.Failed).Select(update => update.TestKey).Distinct());
            Assert.Contains(progress.Updates, update => update.TestKey == "idiag.storage.test.shortdst" && update.ErrorCodeDescription == "Drive is configured in RAID mode");
            Assert.Contains(progress.Updates, update => update.TestKey == "idiag.unknown" && update.Result == ResultType.Skipped);
            Assert.Equal(2, progress.Updates.Count(update => update.Result == ResultType.Skipped));
            Assert.Equal("idiag.result.failed", Assert.Single(results).Data.OverallResult.ResultString);
        }

        [Fact]
        public async Task CancelledRunGivesCancelled()
        {
            using var cancellation = new CancellationTokenSource();
            var progress = new ProgressRecorder(update =>
            {
                if (update.Progress > 0)
                {
                    cancellation.Cancel();
                }
            });

            var results = await RunAsync(CreatePlugin(), (int)StorageDiagnosticType.STORAGE_DIAGNOSTIC_TYPE__SHORT_DST_TEST, ["Disk_0"], progress, cancellationToken: cancellation.Token);

            Assert.Equal("idiag.result.cancelled", Assert.Single(results).Data.OverallResult.ResultString);
        }

        [Fact]
        public async Task UndefinedDiagnosticTypeIsRefused()
        {
            // 7 is no defined StorageDiagnosticType. The extension casts it unchanged, and the
            // awaited run is expected to refuse it with ArgumentException.
            await Assert.ThrowsAsync<ArgumentException>(() => RunAsync(CreatePlugin(), 7, ["Disk_0"], new ProgressRecorder()));
        }

        [Fact]
        public void CollectDataGivesTheRootDrive()
        {
            var data = CreatePlugin().CollectData(CancellationToken.None);

            // The current directory's root, such as "C:\" or "/", must be a fixed, ready drive for
            // this test to pass.
            Assert.Contains(data, entry => entry.ItemId == Path.GetPathRoot(Environment.CurrentDirectory) && (long)entry.Values["TotalSize"] > 0);
        }

        [Fact]
        public void CollectDataWithCancelledTokenGivesNoEntries()
        {
            // The token is already cancelled, so collection stops before the first drive.
            Assert.Empty(CreatePlugin().CollectData(new CancellationToken(true)));
        }
    }
}
