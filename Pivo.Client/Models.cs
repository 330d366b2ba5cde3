/*
 * Types the catalogue client decodes responses into, plus SwaggerResponse, which pairs a decoded
 * body with the response headers. Every string property starts as "" and every collection as
 * empty, so a field absent from the JSON keeps that value instead of null. Property names match
 * the JSON fields through the web serializer defaults that PivoClient uses.
 */
namespace Pivo.Client;

/// <summary>
/// Headers holds the response and content headers merged into one dictionary whose keys compare
/// case-insensitively, as PivoClient builds it.
/// </summary>
public class SwaggerResponse<TResult>(IReadOnlyDictionary<string, IEnumerable<string>> headers, TResult result)
{
    public IReadOnlyDictionary<string, IEnumerable<string>> Headers { get; } = headers;
    public TResult Result { get; } = result;
}

/// <summary>
/// A text in the catalogue; Iv holds its invariant (language-neutral) value.
/// </summary>
public class LocalizedString
{
    public string Iv { get; set; } = "";
}

public class GameItem
{
    public string Id { get; set; } = "";
    public LocalizedString Name { get; set; } = new();
    public string CoverImageId { get; set; } = "";
    public string LatestReleaseId { get; set; } = "";
}

public class GameTagItem
{
    public string Id { get; set; } = "";
    public LocalizedString Name { get; set; } = new();
}

public class GameAuthor
{
    public string Name { get; set; } = "";
}

public class GameMedia
{
    public string AttachmentId { get; set; } = "";
    public string MediaType { get; set; } = "";
}

public class GameDownload
{
    public string AttachmentId { get; set; } = "";
}

public class GameReleaseDetail
{
    public string Id { get; set; } = "";
    public LocalizedString Name { get; set; } = new();
    public LocalizedString Description { get; set; } = new();
    public ICollection<GameAuthor> Authors { get; set; } = [];
    public ICollection<GameTagItem> Tags { get; set; } = [];
    public ICollection<GameMedia> Media { get; set; } = [];
    public ICollection<GameDownload> Downloads { get; set; } = [];
}

public enum Format
{
    Original
}

public enum Resolution
{
    Low,
    Medium,
    Full
}
