using System.ComponentModel.DataAnnotations;

namespace VelroVan.Models;

/// <summary>
/// The contents of a game's data.json; paths are relative to the game's folder.
/// </summary>
public class GameDto
{
    [Required]
    public string GameId { get; set; } = "";
    public string? ReleaseId { get; set; }
    [Required]
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public ICollection<string> Authors { get; set; } = [];
    [Required]
    public string ExePath { get; set; } = "";
    public string? ThumbnailPath { get; set; }
    public ICollection<string> GalleryImagePaths { get; set; } = [];
    public ICollection<string> Tags { get; set; } = [];
}
