/*
 * Fixed locations under the user's roaming application-data folder for the database, the tags list
 * and the settings file.
 */
namespace VelroVan.Utils;

public static class AppPaths
{
    public static readonly string AppDataPath
        = Path.Join(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Quarorio Games");

    public static readonly string DbFilePath = Path.Join(AppDataPath, "games.sqlite");
    public static readonly string TagsFilePath = Path.Join(AppDataPath, "tags.json");
    public static readonly string SettingsFilePath = Path.Join(AppDataPath, "config.json");
}
