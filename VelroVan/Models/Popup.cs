using System.Windows.Input;
using VelroVan.Enums;

namespace VelroVan.Models;

/// <summary>
/// One queued popup; CompletionSource completes with the user's answer when it is closed.
/// </summary>
public class Popup
{
    public PopupType Type { get; set; }
    public string Description { get; set; } = "";
    public ICommand? Confirm { get; set; }
    public ICommand? Cancel { get; set; }
    public TaskCompletionSource<bool?> CompletionSource { get; } = new();
}
