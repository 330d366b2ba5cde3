using System.Collections.Concurrent;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using VelroVan.Enums;
using VelroVan.Interfaces;
using VelroVan.Models;

namespace VelroVan.Services;

/// <summary>
/// Shows popups one at a time in request order; the head of the queue is the popup on screen.
/// </summary>
public class PopupService : IPopupService
{
    private ConcurrentQueue<Popup> PopupQueue { get; set; } = new();
    private bool IsPopupShown { get; set; }

    public event Action? PopupClosed;
    public event Action<Popup>? PopupRequested;

    /// <summary>
    /// Create an alert popup with the specified text.
    /// </summary>
    /// <param name="text">The description of the popup</param>
    public Task AddAlertAsync(string text)
    {
        var popup = new Popup
        {
            Type = PopupType.Alert,
            Description = text,
        };
        
        // The alert's task finishes with true when the popup is closed.
        popup.Confirm = new RelayCommand(() => ClosePopup(popup, true));
        return EnqueuePopup(popup);
    }

    /// <summary>
    /// Create a confirmation dialog with the specified text.
    /// </summary>
    /// <param name="text">The description of the popup.</param>
    public async Task<bool> AddConfirmAsync(string text)
    {
        var popup = new Popup
        {
            Type = PopupType.Confirm,
            Description = text,
        };
        
        popup.Confirm = new RelayCommand(() => ClosePopup(popup, true));
        popup.Cancel = new RelayCommand(() => ClosePopup(popup, false));
        // A null result is read as a refusal.
        return await EnqueuePopup(popup) ?? false;
    }

    public Task AddSpinnerAsync(string text)
    {
        var popup = new Popup
        {
            Type = PopupType.Spinner,
            Description = text,
        };

        // Spinners get no buttons, so they end only through ClosePopup.
        return EnqueuePopup(popup);
    }


    private Task<bool?> EnqueuePopup(Popup popup)
    {
        PopupQueue.Enqueue(popup);
        TryShowNext();
        return popup.CompletionSource.Task;
    }

    public Popup? GetCurrentPopup()
    {
        if (PopupQueue.IsEmpty) return null;
        if (!PopupQueue.TryPeek(out var popup)) return null;
        return popup;
    }

    public void ClosePopup()
    {
        var popup = GetCurrentPopup();
        if (popup != null)
            ClosePopup(popup, true);
    }

    public void ClosePopup(Popup popup, bool result)
    {
        // The result is set before dequeuing, and TrySetResult ignores a second close.
        popup.CompletionSource.TrySetResult(result);
        // Only the popup on screen (the head) is dequeued, so a second close of the same popup
        // leaves the next one queued.
        if (!PopupQueue.TryPeek(out var head) || head != popup || !PopupQueue.TryDequeue(out _)) return;
        IsPopupShown = false;
        PopupClosed?.Invoke();
        TryShowNext();
    }

    private void TryShowNext()
    {
        if (IsPopupShown || PopupQueue.IsEmpty) return;
        // The flag is set before raising the event so a popup added during the handler waits in
        // the queue.
        IsPopupShown = true;
        if (PopupQueue.TryPeek(out var next) && next != null)
            PopupRequested?.Invoke(next);
    }
}
