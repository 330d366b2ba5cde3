namespace VelroVan.Models;

/// <summary>
/// A catalogue search as it was sent, kept for loading further pages.
/// </summary>
public class Query
{
    public string TextQuery { get; set; } = "";
    public ICollection<string> Genres { get; set; } = [];
}
