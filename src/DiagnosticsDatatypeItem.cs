namespace Torritix.TechHub.Sdk.Common.Utilities
{
    /// <summary>One result of a diagnostic, for the device with the given item id.</summary>
    public record DiagnosticsDatatypeItem<T>(T Data, string ItemId, DateTimeOffset Timestamp);
}
