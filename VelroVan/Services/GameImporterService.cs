/*
 * Brings games into the library either from zip files the user picks or from archives downloaded
 * through IKafeService. Both paths extract into a private temp folder, move the result into a
 * uniquely named folder under the configured game data directory, and only then add a database row
 * pointing at that folder. Picked zips must already contain game metadata that the game manager
 * verifies. Downloads instead fetch their images and get a data.json written from the release
 * details. Path checks keep generated game folders and image files inside their parent
 * directories.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using VelroVan.Interfaces;
using VelroVan.Models;
using VelroVan.ViewModels;
using Pivo.Client;

namespace VelroVan.Services;

public class GameImporterService : IGameImporterService
{
    public event EventHandler? GameImported;
    /// <summary>
    /// Starts empty in the constructor and is only read or changed by callers.
    /// </summary>
    public HashSet<string> CurrentlyDownloadingGameIds { get; private set; }

    private IDatabaseService _dbService;
    private ISettingsService _settingsService;
    private IGameManagerService _gameManagerService;
    private IPopupService _popupService;
    private IKafeService _kafeService;
    
    // zip file type filter
    private static readonly FilePickerFileType ZipFilter = new("Zip Archive")
    {
        Patterns = ["*.zip"],
        AppleUniformTypeIdentifiers = ["public.zip-archive"],
        MimeTypes = ["application/zip"],
    };
    
    // file picker window options
    private static readonly FilePickerOpenOptions FilePickerOpts = new()
    {
        Title = "Select Games To Import",
        AllowMultiple = true,
        FileTypeFilter = [ZipFilter],
    };
    
    // temporary directory for processing zips
    private static readonly string TempDirPath 
        = Path.Join(Path.GetTempPath(), "QuarorioGamesImport");

    /// <summary>
    /// Subfolder of a game folder that holds downloaded images; data.json refers to the images by
    /// paths relative to the game folder that begin with this name.
    /// </summary>
    private const string ImgSubdirName = "img";
    
    // supported image types
    private static readonly Regex ImageRegex = new(@"^image\/(jpeg|png|webp)$", RegexOptions.IgnoreCase);

    /// <summary>
    /// Dependencies come in through the constructor and are kept for the lifetime of the service.
    /// </summary>
    public GameImporterService(IDatabaseService dbService, ISettingsService settingsService,
        IGameManagerService managerService, IPopupService popupService, IKafeService kafeService)
    {
        _dbService = dbService;
        _settingsService = settingsService;
        _gameManagerService = managerService;
        _popupService = popupService;
        _kafeService = kafeService;
        CurrentlyDownloadingGameIds = [];
    }

    /// <summary>
    /// Prefixes the file name so the user can tell which of several picked files failed.
    /// </summary>
    private async Task EnqueueImportErrorMessage(IStorageFile file, string message)
    {
        var alertPopup = "Could not import file " + file.Name + ": " + message;
        await _popupService.AddAlertAsync(alertPopup);
    }
    
    /// <summary>
    /// Lets the user pick several zips and imports them one after another under a spinner. Each
    /// import is wrapped in its own try, so an exception on one file only queues an alert and the
    /// loop moves on to the rest. Picking no files returns before any popup appears.
    /// </summary>
    public async Task ImportGamesAsync(Window window)
    {
        var successfulImports = 0;
        
        var files = await window.StorageProvider.OpenFilePickerAsync(FilePickerOpts);
        if (files.Count == 0)
            return;
        
        _popupService.AddSpinnerAsync("Importing Games...");
        
        // ensure temp folder exists to extract zips to
        Directory.CreateDirectory(TempDirPath);
        // Setting Normal clears attributes such as read-only on the temp folder before zips are
        // extracted into it.
        File.SetAttributes(TempDirPath, FileAttributes.Normal);

        foreach (var file in files)
        {
            try
            {
                if (await ImportGameAsync(file))
                    successfulImports++;
            }
            catch (Exception e)
            {
                _ = EnqueueImportErrorMessage(file, e.Message);
                Console.WriteLine(e.Message);
            }
        }
        
        // Raised even when every file failed, so listeners refresh after any import attempt.
        GameImported?.Invoke(this, EventArgs.Empty); // invoke event to refresh
        
        // For example, 2 of 3 files succeeding gives "Successfully imported 2 out of 3 game(s).";
        // with no success only the per-file alerts appear.
        if (successfulImports > 0)
        {
            // print to console as well for debugging
            var message = $"Successfully imported {successfulImports} out of {files.Count} game(s).";
            _popupService.AddAlertAsync(message);
            Console.WriteLine(message);
        }
        
        _popupService.ClosePopup();
    }

    /// <summary>
    /// Returns true only when extraction, verification and the move all succeed; every expected
    /// failure becomes an alert and false rather than an exception.
    /// </summary>
    private async Task<bool> ImportGameAsync(IStorageFile file)
    {
        var zipPath = file.TryGetLocalPath();
        // Files that have no local path, such as some platform storage items, cannot be extracted
        // with ZipFile.
        if (zipPath == null)
        {
            _ = EnqueueImportErrorMessage(file, $"Could not get local path for file {file.Path}");
            return false;
        }

        // A fresh GUID folder per zip keeps two archives with the same contents or names from
        // mixing their files.
        var tempPath = Path.Join(TempDirPath, Guid.NewGuid().ToString());
        
        // extract zip data to temp folder
        var result = await Unzip(zipPath, tempPath, CancellationToken.None);
        if (result.IsFailure)
        {
            _ = EnqueueImportErrorMessage(file, result.Error!);
            return false;
        }

        // check zip validity and move it to permanent location
        result = await ProcessImportedZip(tempPath);
        if (result.IsFailure)
        {
            // A failed verification or duplicate ID leaves the extracted files behind, so they are
            // removed here.
            if (Directory.Exists(tempPath))
                Directory.Delete(tempPath, true);
            _ = EnqueueImportErrorMessage(file, result.Error!);
            return false;
        }
        
        // ensure temp files got deleted
        if (Directory.Exists(tempPath))
            Directory.Delete(tempPath, true);

        return true;
    }
    
    /// <summary>
    /// Runs the blocking extraction on the thread pool and overwrites any existing files. Any
    /// exception, including cancellation of the token before the task starts, comes back as a
    /// failure result carrying the exception message.
    /// </summary>
    private async Task<Result> Unzip(string zipPath, string targetPath, CancellationToken token)
    {
        try
        {
            await Task.Run(() => ZipFile.ExtractToDirectory(zipPath, targetPath, true), token);
            return Result.Success();
        }   
        catch (Exception e)
        {
            return Result.Failure(e.Message);
        }
    }

    /// <summary>
    /// Verification must succeed and the ID must be new before anything moves, so a rejected zip
    /// never reaches the game data directory. The database row records the final folder, which may
    /// carry a numeric suffix added by GetNewPath.
    /// </summary>
    private async Task<Result> ProcessImportedZip(string source)
    {
        var data = await _gameManagerService.VerifyGameAsync(source);
        if (data == null)
            return Result.Failure("Invalid ZIP structure.");

        var inLibrary = await _dbService.IsGameInLibraryAsync(data.GameId);
        if (inLibrary)
            return Result.Failure("A game with that ID is already in the library.");
        
        // delay 4s before processing import
        await Task.Delay(4000);
        
        var targetPath = MoveToNewDirectory(source, data);
        await _dbService.AddGameAsync(data.GameId, targetPath);

        return Result.Success();
    }

    /// <summary>
    /// Writes the downloaded archive to downloadId.zip in the temp folder and extracts it to a
    /// sibling folder with the same ID. Exceptions from the download or the file write are not
    /// turned into a Result and reach the caller; only unzip failures return as a failure result.
    /// </summary>
    public async Task<Result> DownloadGameAsync(GameReleaseDetail details, string gameId, string downloadId,
        string thumbnailId, CancellationToken token)
    {
        Directory.CreateDirectory(TempDirPath);
        
        var targetZipPath = Path.Join(TempDirPath, downloadId + ".zip");
        var targetDirPath = Path.Join(TempDirPath, downloadId);
        
        // download archive
        Console.WriteLine("Downloading game " + details.Name.Iv);
        var downloadedZip = await _kafeService.CustomDownloadAsync(downloadId, token);
        await File.WriteAllBytesAsync(targetZipPath, downloadedZip, token);
        
        // try to unzip
        Console.WriteLine("Unzipping archive " + targetZipPath);
        var result = await Unzip(targetZipPath, targetDirPath, token);
        if (result.IsFailure)
            return result;

        // download images
        Console.WriteLine("Downloading additional media");
        // Images are fetched before the DTO is built because the gallery and thumbnail paths come
        // from the IDs of the images that actually downloaded.
        var images = await GetImagesDataAsync(details.Media, token);

        // create data.json object
        var data = CreateGameDto(
            targetDirPath, 
            gameId, 
            details, 
            images.Select(x => x.Item2).ToList(),
            thumbnailId);

        return await ProcessDownloadedZip(targetDirPath, data, images, token);
    }

    /// <summary>
    /// The launch exe is resolved here, while the files still sit in the temp folder. Because the
    /// stored path is relative, it stays valid after the folder moves. Every image name is its
    /// attachment ID plus ".jpeg", so the paths written here match the files ProcessDownloadedZip
    /// creates.
    /// </summary>
    private GameDto CreateGameDto(string dirPath, string gameId, GameReleaseDetail details, List<string> images,
        string thumbnailId)
    {
        var thumbnail = images.FirstOrDefault(x => x == thumbnailId) + ".jpeg";

        return new GameDto
        {
            GameId = gameId,
            ReleaseId = details.Id,
            Authors = details.Authors.Select(x => x.Name).ToList(),
            Name = details.Name.Iv,
            Description = details.Description.Iv,
            ExePath = GetLaunchExe(dirPath),
            ThumbnailPath = Path.Join(ImgSubdirName, thumbnail),
            GalleryImagePaths = images.Select(x => Path.Join(ImgSubdirName, x + ".jpeg")).ToList(),
            Tags = details.Tags.Select(x => x.Id).ToList(),
        };
    }

    // move into the game data directory and write images, metadata and database entry
    private async Task<Result> ProcessDownloadedZip(string source, GameDto data, 
        ICollection<(byte[], string)> imageData, CancellationToken token)
    {
        Console.WriteLine("Processing unzipped archive " + source);
        // Moves the folder first so images and data.json are written into the final game folder
        // rather than the temp copy.
        var targetDir = MoveToNewDirectory(source, data);
        
        // write previously gathered image data
        var imgSubdirPath = Path.Join(targetDir, ImgSubdirName);
        if (!Directory.Exists(imgSubdirPath))
            Directory.CreateDirectory(imgSubdirPath);

        foreach (var (imgData, imgName) in imageData)
        {
            token.ThrowIfCancellationRequested();
            var filePath = Path.Join(imgSubdirPath, imgName + ".jpeg");
            // Image names come from remote attachment IDs, so each file path is checked before
            // writing to keep it inside the img folder.
            EnsureInsideDirectory(imgSubdirPath, filePath);
            Console.WriteLine("Writing image " + filePath);
            await File.WriteAllBytesAsync(filePath, imgData, token);
        }

        // create launcher metadata json
        Console.WriteLine("Creating data.json file");
        // Cancellation is checked between steps; once the loop and this check pass, cancelling no
        // longer stops the database insert.
        token.ThrowIfCancellationRequested();
        await File.WriteAllTextAsync(Path.Join(targetDir, "data.json"), JsonSerializer.Serialize(data), token);

        // add game to database
        Console.WriteLine("Adding game (" + data.GameId + ") to database");
        // The row is added last, so a failure in any earlier step leaves no library entry for a
        // partly written folder.
        await _dbService.AddGameAsync(data.GameId, targetDir);
        
        Console.WriteLine("Successfully added " + data.Name);
        
        return Result.Success();
    }
    
    /// <summary>
    /// Searches every subfolder and skips one crash-handler exe by name, then picks the largest
    /// remaining exe by byte size. For example, a 900 KB launcher and a 40 MB game exe give the 40
    /// MB one, returned relative to the game folder, such as "bin/Game.exe". It throws
    /// InvalidDataException when no exe is left.
    /// </summary>
    private string GetLaunchExe(string path)
    {
        var dir = new DirectoryInfo(path);
        var exeFiles = dir.GetFiles("*.exe", SearchOption.AllDirectories)
            .Where(f => !f.Name.Equals("UnityCrashHandler64.exe", StringComparison.OrdinalIgnoreCase))
            .ToList();
        
        if (exeFiles.Count == 0)
            throw new InvalidDataException("Zip doesn't contain any exe files.");
        
        var exePath = exeFiles.MaxBy(f => f.Length)!.FullName;
        return Path.GetRelativePath(path, exePath);
    }
    
    /// <summary>
    /// Copies files and subfolders in parallel and recurses into each subfolder. CopyTo does not
    /// overwrite, which holds here because the target comes from GetNewPath and does not exist yet.
    /// </summary>
    private static void CopyDirectory(string sourcePath, string targetPath) 
    {
        var dir = new DirectoryInfo(sourcePath); 
        
        Directory.CreateDirectory(targetPath);

        Parallel.ForEach(dir.GetFiles(), file =>
        {
            var targetFilePath = Path.Combine(targetPath, file.Name);
            file.CopyTo(targetFilePath);
        });

        Parallel.ForEach(dir.GetDirectories(), (subDir) =>
        {
            var newTargetDirPath = Path.Combine(targetPath, subDir.Name);
            CopyDirectory(subDir.FullName, newTargetDirPath);
        });
    }

    /// <summary>
    /// Directory.Move can fail, for example when the temp folder and the game data directory are on
    /// different volumes; the copy then builds the same tree at the target. In that case the source
    /// is left in place.
    /// </summary>
    private string MoveToNewDirectory(string source, GameDto data)
    {
        var targetPath = GetNewPath(data.Name);
        try
        {
            Directory.Move(source, targetPath);
        }
        catch
        {
            CopyDirectory(source, targetPath);
        }

        return targetPath;
    }

    /// <summary>
    /// Uses the game name as the folder name. If that folder exists, it tries name_1, name_2 and so
    /// on until one is free: with "Foo" and "Foo_1" present, the result is "Foo_2". Both the plain
    /// and the suffixed path are checked against the data directory.
    /// </summary>
    private string GetNewPath(string name)
    {
        var dataDirPath = _settingsService.Settings.GameDataDirectory;
        var path = Path.Join(dataDirPath, name);
        EnsureInsideDirectory(dataDirPath, path);
        
        if (!Directory.Exists(path))
            return path;
        
        var i = 1;
        while (Directory.Exists(path = Path.Join(dataDirPath, $"{name}_{i++}"))) {}
        
        EnsureInsideDirectory(dataDirPath, path);
        return path;
    }

    /// <summary>
    /// Resolves both paths and rejects the target when it equals the base ("."), sits above it
    /// ("..", "../x") or resolves to another root. With base "/games", the name "Foo" passes, while
    /// "../etc" or an absolute name throws InvalidDataException.
    /// </summary>
    private static void EnsureInsideDirectory(string basePath, string path)
    {
        var baseFull = Path.GetFullPath(Path.Join(basePath, "."));
        var relative = Path.GetRelativePath(baseFull, Path.GetFullPath(path));
        if (relative == "." || relative == ".." || Path.IsPathRooted(relative)
            || relative.StartsWith(".." + Path.DirectorySeparatorChar)
            || relative.StartsWith(".." + Path.AltDirectorySeparatorChar))
            throw new InvalidDataException($"Invalid path name: {path}");
    }

    // download image media
    private async Task<List<(byte[], string)>> GetImagesDataAsync(ICollection<GameMedia> media, CancellationToken token)
    {
        // Keeps media order and pairs each image's bytes with its attachment ID, which later
        // serves as the file name.
        var images = new List<(byte[], string)>();
        foreach (var medium in media)
        {
            // Matches only jpeg, png and webp media types in any letter case: "IMAGE/PNG" passes,
            // while "image/gif" and video types are skipped.
            var isImage = ImageRegex.IsMatch(medium.MediaType);
            if (isImage)
            {
                var imageData = await _kafeService.GetImageBytesAsync(medium.AttachmentId, Resolution.Full, token);
                // An image that returns no bytes is left out, so it appears neither on disk nor in
                // the gallery list.
                if (imageData != null)
                    images.Add((imageData, medium.AttachmentId));
            }
        }

        return images;
    }
}
