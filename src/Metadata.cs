namespace Torritix.TechHub.Metadata
{
    /// <summary>
    /// The example and the tests pass this Guid to GetItemIds.
    /// </summary>
    public static class StorageDiagnosticInfo
    {
        /// <summary>The Storage Diagnostics plug-in's own id.</summary>
        public static readonly Guid Guid = new("5fdc15fe-2fc1-442f-93d7-e48d0864cef0");
    }

    /// <summary>Describes a result datatype.</summary>
    public record DatatypeMetadata(Guid DatatypeGuid);
}
