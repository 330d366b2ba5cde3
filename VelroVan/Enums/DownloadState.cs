/*
 * Enumerates four download states; the values follow declaration order, starting at zero.
 */
namespace VelroVan.Enums;

public enum DownloadState
{
    NotDownloaded,
    Downloading,
    InLibrary,
    CannotDownload
}
