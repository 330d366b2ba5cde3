using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls.Platform;
using Avalonia.Headless;
using VelroVan.Tests;

[assembly: AvaloniaTestApplication(typeof(TestSetup))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelroVan.Tests;

/// <summary>
/// Gives the whole test run a fresh user data folder and points the launcher at the KAFE stand-in,
/// before any service reads its paths; Avalonia runs headless with Skia so bitmaps decode.
/// </summary>
public static class TestSetup
{
    public const int KafePort = 5181;
    public static readonly string Root = Path.Join(Path.GetTempPath(), "velrovan-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    public static void Init()
    {
        // The folder must exist, or the application data folder resolves to the working directory.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Join(Root, "config")).FullName);
        Environment.SetEnvironmentVariable("VELROVAN_KAFE_URL", $"http://127.0.0.1:{KafePort}/");
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UseSkia().UseHarfBuzz()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            .With<IStorageProviderFactory>(new StorageFake());

    /// <summary>
    /// The repository's root folder, five levels above the test binaries.
    /// </summary>
    public static readonly string RepoRoot = Path.GetFullPath(Path.Join(AppContext.BaseDirectory, "../../../../.."));

    /// <summary>
    /// Waits for work the view models start without awaiting; fails after ten seconds.
    /// </summary>
    public static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 500 && !condition(); i++)
            await Task.Delay(20);
        Assert.True(condition(), "timed out waiting");
    }

    /// <summary>
    /// A new empty folder under this run's root.
    /// </summary>
    public static string NewDir()
    {
        var dir = Path.Join(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}

/// <summary>
/// Starts the KAFE stand-in's built dll on 127.0.0.1 for the catalogue tests; Stop and Start let a
/// test see the catalogue unreachable.
/// </summary>
public sealed class KafeStubFixture : IDisposable
{
    private Process? _process;

    public KafeStubFixture() => Start();

    public void Start()
    {
        var dll = Path.Join(TestSetup.RepoRoot, "stubs/KafeStub/bin",
            new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net10.0/KafeStub.dll");
        _process = Process.Start(new ProcessStartInfo("dotnet", [dll, "--urls", $"http://127.0.0.1:{TestSetup.KafePort}"])
            { RedirectStandardOutput = true });
        for (var i = 0; i < 100; i++)
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", TestSetup.KafePort);
                return;
            }
            catch (SocketException)
            {
                Thread.Sleep(100);
            }
        }
        throw new InvalidOperationException("The KAFE stand-in did not start.");
    }

    public void Stop()
    {
        _process?.Kill();
        _process?.WaitForExit();
    }

    public void Dispose() => Stop();
}

[CollectionDefinition("Kafe")]
public class KafeCollection : ICollectionFixture<KafeStubFixture>;
