// KafeStub: a stand-in for the KAFE online game catalogue server; not the real server.
// It serves, from the data folder beside the built dll, what the launcher's Pivo.Client and
// KafeService ask for (games, releases, tags, downloads), for local runs and tests.
// Run: dotnet run --project stubs/KafeStub -- --urls http://127.0.0.1:5080
using System.Text.Json;
using Microsoft.AspNetCore.StaticFiles;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning); // no log line per request
var app = builder.Build();

var dataDir = Path.Combine(AppContext.BaseDirectory, "data");
var filesDir = Path.Combine(dataDir, "files");
T Load<T>(string name) =>
    JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(dataDir, name)), JsonSerializerOptions.Web)
    ?? throw new InvalidDataException($"{name} is empty");
var tags = Load<List<Tag>>("tags.json");
var games = Load<List<Game>>("games.json");
var tagsById = tags.ToDictionary(t => t.Id);
var contentTypes = new FileExtensionContentTypeProvider { Mappings = { [".zip"] = "application/zip" } };

// One page of the given items, with the count before paging in the X-Total-Count header.
static IEnumerable<T> Page<T>(HttpResponse response, List<T> items, int? page, int? pageSize, int defaultSize)
{
    response.Headers["X-Total-Count"] = items.Count.ToString();
    var size = pageSize is > 0 ? pageSize.Value : defaultSize;
    return items.Skip(Math.Max(page ?? 0, 0) * size).Take(size);
}

// Games whose name holds the search text and that carry every tag asked for; iv and tags are ignored.
app.MapGet("/api/v1/games", (HttpResponse response, int? page, int? pageSize, string? search, string[]? genreTags) =>
{
    var found = games
        .Where(g => string.IsNullOrEmpty(search) || g.Name.Contains(search, StringComparison.OrdinalIgnoreCase))
        .Where(g => (genreTags ?? []).All(g.Tags.Contains))
        .ToList();
    return Page(response, found, page, pageSize, 20).Select(g => new
    {
        g.Id, Name = new Text(g.Name), CoverImageId = g.Cover, LatestReleaseId = g.Release, g.Tags,
    });
});

// A release's details; its tag ids are expanded to id and name from tags.json.
app.MapGet("/api/v1/releases/{id}", (string id) =>
    games.FirstOrDefault(g => g.Release == id) is { } g
        ? Results.Ok(new
        {
            Id = g.Release,
            Name = new Text(g.Name),
            Description = new Text(g.Description),
            Authors = g.Authors.Select(a => new { Name = a }),
            Tags = g.Tags.Where(tagsById.ContainsKey).Select(t => new { Id = t, Name = new Text(tagsById[t].Name) }),
            Media = g.Media.Select(m => new { AttachmentId = m[0], MediaType = m[1] }),
            Downloads = g.Downloads.Select(d => new { AttachmentId = d }),
        })
        : Results.NotFound());

// Tags, optionally of one kind; parentId, iv and search are ignored.
app.MapGet("/api/v1/tags", (HttpResponse response, int? page, int? pageSize, string? kindId) =>
{
    var found = tags.Where(t => string.IsNullOrEmpty(kindId) || t.KindId == kindId).ToList();
    return Page(response, found, page, pageSize, 10).Select(t => new { t.Id, Name = new Text(t.Name), t.KindId });
});

// The stored file files/{id}.<ext>; format and resolution are ignored.
app.MapGet("/api/v1/downloads/{id}", (string id) =>
{
    if (id.Contains('/') || id.Contains('\\') || id.Contains("..")) return Results.BadRequest();
    var path = Directory.Exists(filesDir)
        ? Directory.EnumerateFiles(filesDir).FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == id)
        : null;
    if (path is null) return Results.NotFound();
    return Results.File(path, contentTypes.TryGetContentType(path, out var type) ? type : "application/octet-stream");
});

app.Run();

record Text(string Iv);
record Tag(string Id, string Name, string KindId);
// A game and its one (latest) release, which shares the game's name and tags.
record Game(string Id, string Name, string Cover, string Release, string[] Tags, string Description,
    string[] Authors, string[][] Media, string[] Downloads);
