namespace VelroVan.Models;

/// <summary>
/// A library row: the game's id and the folder it is installed in.
/// </summary>
public class GameStubDto
{
    public string GameId { get; set; } = "";
    public string DirPath { get; set; } = "";
}
