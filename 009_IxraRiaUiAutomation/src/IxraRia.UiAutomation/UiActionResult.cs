/*
 * Outcome codes for UI actions; Ok is zero, the default value.
 */
namespace IxraRia.UiAutomation;

public enum UiActionResult
{
    Ok,
    NotFound,
    NotVisible,
    NotEnabled,
    NotInteractable,
    AppNotReady,
}
