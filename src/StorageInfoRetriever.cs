/*
 * Gathers one telemetry entry per fixed, ready drive. Each entry is keyed by the drive's root name
 * and holds its label, format, total size and free space. Any exception, cancellation included, is
 * logged and ends the loop. The entries gathered up to that point are still returned.
 */
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Utilities.Helpers;

namespace Torritix.TechHub.Plugins
{
    /// <summary>Collects storage telemetry data.</summary>
    public interface IStorageInfoRetriever
    {
        List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken);
    }

    /// <summary>Collects the telemetry data of this machine's fixed drives that are ready.</summary>
    public class StorageInfoRetriever(Logger log) : IStorageInfoRetriever
    {
        public List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken)
        {
            var data = new List<CommodityDataCommonFormat>();
            try
            {
                foreach (var drive in DriveInfo.GetDrives().Where(drive => drive.DriveType == DriveType.Fixed && drive.IsReady))
                {
                    // Checked before each drive, so an already-cancelled token yields an empty
                    // list, because the exception is caught below.
                    cancellationToken.ThrowIfCancellationRequested();
                    var driveData = new CommodityDataCommonFormat { ItemId = drive.Name };
                    driveData.Values["VolumeLabel"] = drive.VolumeLabel;
                    driveData.Values["DriveFormat"] = drive.DriveFormat;
                    // Stored as a boxed long, which callers must unbox as long.
                    driveData.Values["TotalSize"] = drive.TotalSize;
                    driveData.Values["TotalFreeSpace"] = drive.TotalFreeSpace;
                    data.Add(driveData);
                }
            }
            catch (Exception e)
            {
                // Error and Debug can be chained because each Logger call returns the same logger.
                // The exception message goes out at debug level.
                log.Error(StorageDiagnostic.CollectErrorMessage)
                    .Debug(e.Message);
            }
            return data;
        }
    }
}
