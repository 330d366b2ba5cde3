/*
 * Turns calls for games, releases and tags into GET requests against a base URL. Each public
 * method only lists its query parameters as name and value pairs. The shared GetAsync drops the
 * null ones, escapes the rest and joins them onto the URL. It then decodes the body into the
 * requested model and returns it alongside the headers.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace Pivo.Client;

/// <summary>
/// Client for the catalogue's REST API: plain GETs with JSON bodies, failing on a non-success
/// status.
/// </summary>
public class PivoClient(string baseUrl, HttpClient httpClient)
{
    /// <summary>
    /// Web defaults match JSON fields such as "latestReleaseId" to the PascalCase properties
    /// without regard to case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);

    public Task<SwaggerResponse<ICollection<GameItem>>> GamesAllAsync(int? page, int? pageSize, string? tags,
        string? iv, string? search, IEnumerable<string>? genreTags, CancellationToken cancellationToken = default)
    {
        var query = new List<(string, string?)>
            { ("page", page?.ToString()), ("pageSize", pageSize?.ToString()), ("tags", tags), ("iv", iv), ("search", search) };
        // Each genre tag becomes its own pair, so the key repeats: tags a and b give
        // genreTags=a&genreTags=b.
        query.AddRange((genreTags ?? []).Select(x => ("genreTags", (string?)x)));
        return GetAsync<ICollection<GameItem>>("api/v1/games", query, cancellationToken);
    }

    public Task<SwaggerResponse<GameReleaseDetail>> ReleasesAsync(string id, CancellationToken cancellationToken = default)
    {
        // Escaping keeps an id that holds "/" or "?" inside the one path segment.
        return GetAsync<GameReleaseDetail>("api/v1/releases/" + Uri.EscapeDataString(id), [], cancellationToken);
    }

    public Task<SwaggerResponse<ICollection<GameTagItem>>> TagsAllAsync(int? page, int? pageSize, string? kindId,
        string? parentId, string? iv, string? search, CancellationToken cancellationToken = default)
    {
        return GetAsync<ICollection<GameTagItem>>("api/v1/tags",
            [("page", page?.ToString()), ("pageSize", pageSize?.ToString()), ("kindId", kindId),
                ("parentId", parentId), ("iv", iv), ("search", search)], cancellationToken);
    }

    private async Task<SwaggerResponse<T>> GetAsync<T>(string path, IEnumerable<(string Name, string? Value)> query,
        CancellationToken cancellationToken)
    {
        // Parameters without a value are left out of the query string.
        var queryString = string.Join('&', query.Where(x => x.Value != null)
            .Select(x => x.Name + "=" + Uri.EscapeDataString(x.Value!)));
        var url = baseUrl.TrimEnd('/') + "/" + path + (queryString.Length > 0 ? "?" + queryString : "");

        using var response = await httpClient.GetAsync(url, cancellationToken);
        response.EnsureSuccessStatusCode();
        // Content headers such as Content-Type are kept apart from the response headers, so both
        // sets are merged for callers.
        var headers = response.Headers.Concat(response.Content.Headers)
            .ToDictionary(x => x.Key, x => x.Value, StringComparer.OrdinalIgnoreCase);
        var result = await response.Content.ReadFromJsonAsync<T>(JsonOpts, cancellationToken);
        return new SwaggerResponse<T>(headers, result!);
    }
}
