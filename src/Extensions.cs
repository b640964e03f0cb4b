/*
 * One helper casts the numeric diagnostic type to StorageDiagnosticType without checking that it
 * is defined, so 7 stays 7. The other reads the datatype GUID from metadata.
 */
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Metadata;

namespace Torritix.TechHub.Common.Utilities.Extensions
{
    public static class DiagnosticExtensions
    {
        public static StorageDiagnosticType GetDiagnosticType(this StorageDiagnosticArguments arguments)
        {
            return (StorageDiagnosticType)arguments.DiagnosticType;
        }

        public static Guid GetDatatypeGuid(this DatatypeMetadata metadata)
        {
            return metadata.DatatypeGuid;
        }
    }
}
