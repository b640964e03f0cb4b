/*
 * Holds the shared result, progress and argument shapes that the diagnostic base, the plug-in and
 * its consumers pass between them. ResultType names turn into result keys, and
 * StorageDiagnosticType values travel as plain numbers inside StorageDiagnosticArguments.
 */
using Google.Protobuf.WellKnownTypes;

using Torritix.TechHub.Metadata;

namespace Torritix.TechHub.DiagnosticResults
{
    /// <summary>
    /// GetMappedResultKey lowercases these names into keys such as "idiag.result.notrun", so a
    /// rename changes what consumers receive.
    /// </summary>
    public enum ResultType
    {
        NotRun,
        Passed,
        Failed,
        Skipped,
        Cancelled
    }

    /// <summary>
    /// Consumers send these as numbers taken from declaration order (0 short, 1 long, 2 UFS self
    /// test), so reordering changes what each number means.
    /// </summary>
    public enum StorageDiagnosticType
    {
        STORAGE_DIAGNOSTIC_TYPE__SHORT_DST_TEST,
        STORAGE_DIAGNOSTIC_TYPE__LONG_DST_TEST,
        STORAGE_DIAGNOSTIC_TYPE__UFS_SELF_TEST
    }

    /// <summary>One progress report of a running diagnostic.</summary>
    public class ProgressUpdate
    {
        /// <summary>
        /// Null when not set, as in not-supported updates, and a null value never marks the
        /// diagnostic completed.
        /// </summary>
        public int? OverallProgress { get; set; }
        public int Progress { get; set; }
        public Timestamp? StartTime { get; set; }
        public Duration? Duration { get; set; }
        public string? TestName { get; set; }
        public string? TestKey { get; set; }
        public string? ErrorCodeDescription { get; set; }
        public ResultType Result { get; set; }
        public string? ResultKey { get; set; }
        public string? DeviceId { get; set; }
        public string? StatusCode { get; set; }
        public string? REKey { get; set; }
        public bool IsDiagnosticCompleted { get; set; }

        public ProgressUpdate Clone()
        {
            // The copy is shallow, so StartTime and Duration still refer to the same objects as
            // the original.
            return (ProgressUpdate)MemberwiseClone();
        }
    }

    public class DiagnosticResult
    {
        public int Iteration { get; set; }
        public int TotalIterations { get; set; }
        public bool Result { get; set; }
        public string? ResultString { get; set; }
    }

    public class StorageDiagnosticResult
    {
        /// <summary>
        /// Every instance gets metadata carrying the GUID reflection assigns to the
        /// StorageDiagnosticResult type.
        /// </summary>
        public DatatypeMetadata Metadata { get; } = new(typeof(StorageDiagnosticResult).GUID);
        public StorageDiagnosticType DiagnosticType { get; set; }
        public DiagnosticResult OverallResult { get; set; } = new();
    }

    /// <summary>A subtest to limit a run to, by its DiagTestKey.</summary>
    public class SubTestInfo
    {
        public string Key { get; set; } = string.Empty;
    }

    public class StorageDiagnosticArguments
    {
        /// <summary>The <see cref="StorageDiagnosticType"/> that the consumer asks for, as a number.</summary>
        public int DiagnosticType { get; set; }
        public string? DiagConsumer { get; set; }
        public List<SubTestInfo>? SubTests { get; set; }
    }
}
