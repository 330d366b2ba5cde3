/*
 * Record of one game for the Avalonia UI: ids, name, folder, executable path, text, images and
 * tags. Required members must be set at creation, and the three collections start as empty lists.
 */
using Avalonia.Media;

namespace VelroVan.Models;

public record Game
{
    public required string GameId { get; set; }
    public string? ReleaseId { get; set; }
    public required string Name { get; set; }
    public required string DirectoryPath { get; set; }
    public required string FullExePath { get; set; }
    public ICollection<string> Authors { get; set; } = new List<string>();
    public string? Description { get; set; }
    public required IImage Thumbnail { get; set; }
    public ICollection<IImage> GalleryImages { get; set; } = new List<IImage>();
    public ICollection<string> Tags { get; set; } = new List<string>();
}
