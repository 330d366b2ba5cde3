using System.Reflection;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Platform.Storage;

namespace VelroVan.Tests;

/// <summary>
/// Stands in for the desktop file and folder pickers, which the headless platform lacks: each
/// picker call returns the next paths queued in Picked. Avalonia's storage interfaces can't be
/// implemented directly, so the provider and its items are proxies.
/// </summary>
public class StorageFake : IStorageProviderFactory
{
    public static readonly Queue<string[]> Picked = new();

    public IStorageProvider CreateProvider(TopLevel topLevel) => DispatchProxy.Create<IStorageProvider, Proxy>();

    public class Proxy : DispatchProxy
    {
        private string _path = "";

        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
        {
            "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>(Picked.Dequeue().Select(Item<IStorageFile>).ToList()),
            "OpenFolderPickerAsync" => Task.FromResult<IReadOnlyList<IStorageFolder>>(Picked.Dequeue().Select(Item<IStorageFolder>).ToList()),
            "get_Name" => Path.GetFileName(_path),
            "get_Path" => new Uri(_path),
            _ => null,
        };

        private static T Item<T>(string path)
        {
            var item = Create<T, Proxy>();
            ((Proxy)(object)item!)._path = path;
            return item;
        }
    }
}
