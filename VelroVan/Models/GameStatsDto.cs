/*
 * Per-game counters, in the form the database's GetGameStatsAsync returns them.
 */
namespace VelroVan.Models;

public class GameStatsDto
{
    public int PlayCount { get; set; }
    public int ViewCount { get; set; }
}
