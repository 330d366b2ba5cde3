using System.Text;
using Avalonia.Animation;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using VelroVan.Interfaces;
using Pivo.Client;

namespace VelroVan.Services;

/// <summary>
/// Fetches game listings, genre tags and images from the online catalogue; every network call
/// returns null or empty on failure instead of throwing.
/// </summary>
public class KafeService : IKafeService
{
    public ICollection<GameTagItem> GenreTags { get; set; } = new List<GameTagItem>();
    private Dictionary<string, string> _genreIdNameDictionary = new ();
    
    /// <summary>
    /// VELROVAN_KAFE_URL points the launcher at another catalogue, such as the local stand-in.
    /// </summary>
    static readonly string Url = Environment.GetEnvironmentVariable("VELROVAN_KAFE_URL") ?? "https://games-stage.example/";
    
    private readonly HttpClient _httpClient = new();
    /// <summary>
    /// The generated client gets its own HttpClient; raw downloads use _httpClient so query strings
    /// can be built by hand.
    /// </summary>
    private readonly PivoClient _client = new(Url, new HttpClient());
    public string WindowsGenreTag { get; } = "sKwAJ5znR1Y";

    private static int ParseTotalCount<T>(SwaggerResponse<T>? response)
    {
        if (response == null) return 0;
        
        // The total count comes from the X-Total-Count header; a missing or non-numeric header
        // gives 0.
        response.Headers.TryGetValue("X-Total-Count", out IEnumerable<string>? totalCountStr);

        if (!int.TryParse(totalCountStr?.FirstOrDefault(), out int totalCount)) return 0;

        return totalCount;
    }

    /// <summary>
    /// Downloads the game listings from the kafe API.
    /// </summary>
    /// <param name="query">The optional search term</param>
    /// <param name="genreTags">The optional game tag filter option(s)</param>
    /// <param name="index">The page index</param>
    /// <returns>
    /// A tuple containing the game listings and the total number of 
    /// listings that could be loaded when the user clicks on "Load more".
    /// </returns>
    public async Task<(IEnumerable<GameItem>? games, int totalCount)> GetGamesAsync(string query, IEnumerable<string> genreTags, int index)
    {
         // Each request is cancelled after 10 seconds, which surfaces as
         // OperationCanceledException.
         using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));

         try
         {
             var response = await _client.GamesAllAsync(
                 index,
                 20,
                 tags: "",
                 iv: "iv",
                 search: query,
                 genreTags: genreTags,
                 cancellationToken: cts.Token);
             // The second tuple value is the server total, not the size of this page.
             return (response.Result, ParseTotalCount(response));
         }
         catch (OperationCanceledException)
         {
             Console.WriteLine("GamesAll request timed out.");
             return (null, 0);
         }
         catch (Exception)
         {
             return (null, 0);
         }
    }

    public async Task<GameReleaseDetail?> GetReleaseDetailsAsync(string id)
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var response = await _client.ReleasesAsync(id, cts.Token);
            return response.Result;
        }
        catch (OperationCanceledException)
        {
            Console.WriteLine("GetReleaseDetail timed out.");
            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }


    public async Task<byte[]?> GetImageBytesAsync(string id, Resolution res, CancellationToken token)
    {
        try
        {
            // Catalogue images are always requested in their original format, with only the
            // resolution chosen.
            return await CustomDownloadAsync(id, Format.Original, res, token);
        }
        catch (Exception e)
        {
            Console.WriteLine(e.Message);
            return null;
        }
    }
    
    
    public async Task<IImage?> GetThumbnailAsync(string thumbnailId, Resolution res)
    {
        var bytes = await GetImageBytesAsync(thumbnailId, res, CancellationToken.None);
        if (bytes == null) return null;
       
        using var ms = new MemoryStream(bytes);
        // Undecodable bytes make the Bitmap constructor throw; unlike download failures, this is
        // not caught.
        return new Bitmap(ms);
    }
    
    // Generated client httpclient does not include access cookie when file id does not end in .bin,
    // so we need to format the request manually.
    // First, call ReleasesAsync with a specific platform tag to determine the binary id.
    // Then, call this method instead of DownloadAsync to get the bytes.
    public async Task<byte[]> CustomDownloadAsync(string id, CancellationToken token)
    {
        return await CustomDownloadAsync(id, null, null, token);
    }
    
    // Only use this to download the previously-determined binary.
    public async Task<byte[]> CustomDownloadAsync(string id, Format? format, Resolution? resolution, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var urlBuilder = new StringBuilder(Url);
        urlBuilder.Append("api/v1/downloads/");
        urlBuilder.Append(id);
        urlBuilder.Append('?');
        if (format != null) urlBuilder.Append("format=").Append(format.ToString()).Append('&');
        if (resolution != null) urlBuilder.Append("resolution=").Append(resolution.ToString()).Append('&');
        // A trailing '&' or, with no options, the lone '?' is dropped, giving e.g.
        // "downloads/abc?format=Original" or "downloads/abc".
        urlBuilder.Length--; // remove last &
        return await DownloadFileAsBytes(urlBuilder.ToString(), token);
    }
    
    private async Task<byte[]> DownloadFileAsBytes(string url, CancellationToken token)
    {
        return await _httpClient.GetByteArrayAsync(url, token);
    }

    public async Task<ICollection<GameTagItem>?> GetGenreTagsAsync()
    {
        var tags = new List<GameTagItem>();
        // One 10-second timeout covers all pages together, not each page.
        using var cts =  new CancellationTokenSource(TimeSpan.FromSeconds(10));
        try
        {
            int loadedCount = 0;
            int totalCount = 0;
            int pageIndex = 0;
            do
            {
                var response = await _client.TagsAllAsync(
                    pageIndex++,
                    null,
                    kindId: "VmHygWk9Drx",
                    parentId: null,
                    iv: "iv",
                    null,
                    cts.Token);
                tags.AddRange(response.Result);
                loadedCount += response.Result.Count;
                // The loop stops once loaded items reach the reported total; an empty page with a
                // missing total header ends it after one request.
                totalCount = ParseTotalCount(response);
            } while (loadedCount < totalCount);
        }
        catch (OperationCanceledException)
        {
            Console.WriteLine("GetGenreTags timed out.");
            return null;
        }
        catch (Exception)
        {
            return null;
        }
        return tags;
    }

    /// <summary>
    /// Call this once per GetGenreTagsAsync call.
    /// </summary>
    /// <param name="tags">The genre tags to use.</param>
    public void UpdateGenreTagData(ICollection<GameTagItem> tags)
    {
        GenreTags = tags; 
        // Grouping by Id keeps the first name for duplicate ids, so ToDictionary cannot throw on
        // repeats.
        _genreIdNameDictionary = tags.GroupBy(x => x.Id).ToDictionary(g => g.Key, g => g.First().Name.Iv);
    }
    
    public string? GetTagName(string id) => _genreIdNameDictionary.GetValueOrDefault(id);
}
