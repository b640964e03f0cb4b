/*
 * Runs a diagnostic by reflection: it finds the subclass method marked [DiagnosticMethod] whose
 * second parameter has exactly the runtime type of the arguments object, then awaits that method.
 * It also supplies shared helpers. These map engine result words to ResultType and ResultType to
 * result keys, pick the overall result from a run's keys, and report skipped progress updates.
 * EvaluateOverallResult matches keys built by GetMappedResultKey, so both must keep the same key
 * format.
 */
using System.Reflection;

using Torritix.TechHub.Common.Utilities.Helpers;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Sdk.Common.Utilities;

namespace Torritix.TechHub.Common.Utilities.BaseClasses
{
    /// <summary>Base of the TechHub diagnostics: runs a diagnostic through the method marked [DiagnosticMethod].</summary>
    public abstract class BaseDiagnostic(string logId, Guid diagnosticId)
    {
        /// <summary>Marks the method that runs a diagnostic for the type of its arguments parameter.</summary>
        [AttributeUsage(AttributeTargets.Method)]
        public sealed class DiagnosticMethodAttribute : Attribute
        {
        }

        protected readonly Logger _log = new(logId);
        protected readonly Guid _diagnosticId = diagnosticId;

        /// <summary>Runs the diagnostic whose [DiagnosticMethod] takes arguments of the type given.</summary>
        /// <returns>One result for each tested device.</returns>
        public async Task<List<DiagnosticsDatatypeItem<TResult>>> RunDiagnosticAsync<TResult>(
            List<string> itemIds, object arguments, IProgress<ProgressUpdate>? progress, CancellationToken cancellationToken)
        {
            // The match is on the exact type, so a subclass of the arguments type is not found.
            // Each marked method needs at least two parameters, because [1] is read for every
            // marked method. When several marked methods match, the first one reflection returns
            // wins. No match gives the ArgumentException that callers such as the example catch.
            var method = GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(method => method.GetCustomAttribute<DiagnosticMethodAttribute>() != null
                    && method.GetParameters()[1].ParameterType == arguments.GetType())
                ?? throw new ArgumentException($"No diagnostic method takes {arguments.GetType().Name}");
            // The method is called with exactly these four arguments in this order. It must return
            // Task<List<DiagnosticsDatatypeItem<TResult>>> for the TResult asked for, or the cast
            // throws InvalidCastException. An exception thrown before the method's first await
            // arrives wrapped in TargetInvocationException. One thrown later surfaces from the
            // await.
            return await (Task<List<DiagnosticsDatatypeItem<TResult>>>)method.Invoke(this, [itemIds, arguments, progress, cancellationToken])!;
        }

        protected static string GetMappedResultKey(ResultType resultType)
        {
            // For example, ResultType.Cancelled gives "idiag.result.cancelled", so renaming a
            // ResultType member changes its key.
            return $"idiag.result.{resultType.ToString().ToLowerInvariant()}";
        }

        /// <summary>Maps the engine's result word to a <see cref="ResultType"/>.</summary>
        protected static ResultType GetMappedResultType(string result)
        {
            // Matching is exact and case-sensitive, so "pass", an empty string or any other word
            // gives NotRun.
            return result switch
            {
                "PASS" => ResultType.Passed,
                "FAIL" => ResultType.Failed,
                "CANCEL" => ResultType.Cancelled,
                _ => ResultType.NotRun
            };
        }

        /// <summary>Failed before Cancelled before Passed before Skipped; NotRun when none of them.</summary>
        protected static (string resultKey, bool result) EvaluateOverallResult(List<string> resultKeys)
        {
            // Precedence is taken from this array's order. Keys for Passed and Failed give Failed.
            // Keys for Skipped alone give Skipped with result false. An empty list gives
            // "idiag.result.notrun" with false. Only Passed yields true.
            var overallResult = new[] { ResultType.Failed, ResultType.Cancelled, ResultType.Passed, ResultType.Skipped }
                .FirstOrDefault(resultType => resultKeys.Contains(GetMappedResultKey(resultType)), ResultType.NotRun);
            return (GetMappedResultKey(overallResult), overallResult == ResultType.Passed);
        }

        protected static void SendNoDeviceProgressUpdate(IProgress<ProgressUpdate>? progress, string testName, string testKey, string itemId, int overallProgress)
        {
            SendSkippedProgressUpdate(progress, new ProgressUpdate { TestName = testName, TestKey = testKey, ErrorCodeDescription = "No device found", DeviceId = itemId, OverallProgress = overallProgress });
        }

        /// <summary>
        /// Neither DeviceId nor OverallProgress is set, so OverallProgress stays null and this
        /// update is never marked as completing the diagnostic.
        /// </summary>
        protected static void SendNotSupportedProgressUpdate(IProgress<ProgressUpdate>? progress, string testName, string testKey, string reason, string reKey)
        {
            SendSkippedProgressUpdate(progress, new ProgressUpdate { TestName = testName, TestKey = testKey, ErrorCodeDescription = reason, REKey = reKey });
        }

        private static void SendSkippedProgressUpdate(IProgress<ProgressUpdate>? progress, ProgressUpdate progressData)
        {
            progressData.Progress = 100;
            progressData.Result = ResultType.Skipped;
            progressData.ResultKey = GetMappedResultKey(ResultType.Skipped);
            // Completion is set only when OverallProgress is exactly 100; a null value never
            // completes.
            progressData.IsDiagnosticCompleted = progressData.OverallProgress == 100;
            progress?.Report(progressData);
        }
    }
}
