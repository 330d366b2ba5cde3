/*
 * Declares alert, spinner and confirm popup requests, lookup of the current popup and closing it,
 * with request and close events.
 */
using VelroVan.Models;

namespace VelroVan.Interfaces;

public interface IPopupService
{
    event Action<Popup>? PopupRequested;
    event Action? PopupClosed;
    Task AddAlertAsync(string text);
    Task AddSpinnerAsync(string text);
    Task<bool> AddConfirmAsync(string text);
    Popup? GetCurrentPopup();
    void ClosePopup();
    void ClosePopup(Popup popup, bool result);
}
