/*
 * Enumerates three popup kinds; Spinner, as the zero value, is the default.
 */
namespace VelroVan.Enums;

public enum PopupType
{
    Spinner,
    Alert,
    Confirm
}
