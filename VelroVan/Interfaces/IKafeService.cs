/*
 * Declares a client for a remote game catalogue: searches filtered by query and genre tags,
 * release details, image and download bytes, thumbnails, and a genre tag list with name lookup by
 * id.
 */
using Avalonia.Media;
using Pivo.Client;

namespace VelroVan.Interfaces;

public interface IKafeService
{
    string WindowsGenreTag { get; }
    ICollection<GameTagItem> GenreTags { get; set; }
    /// <summary>
    /// Returns the matching games together with a total count as a tuple, so a caller gets both
    /// from one call.
    /// </summary>
    Task<(IEnumerable<GameItem> games, int totalCount)> GetGamesAsync(string query, IEnumerable<string> genreTags, int index);
    Task<GameReleaseDetail?> GetReleaseDetailsAsync(string id);
    Task<byte[]> GetImageBytesAsync(string id, Resolution res, CancellationToken token);
    Task<IImage> GetThumbnailAsync(string thumbnailId, Resolution res);
    Task<byte[]> CustomDownloadAsync(string id, CancellationToken token);
    Task<byte[]> CustomDownloadAsync(string id, Format? format, Resolution? resolution, CancellationToken token);
    Task<ICollection<GameTagItem>?> GetGenreTagsAsync();
    void UpdateGenreTagData(ICollection<GameTagItem> tags);
    string GetTagName(string id);
}
