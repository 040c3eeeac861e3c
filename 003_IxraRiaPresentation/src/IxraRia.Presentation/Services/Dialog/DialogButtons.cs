/*
 * The button sets a dialog can show: OK alone, OK and Cancel, or none.
 */
namespace IxraRia.Presentation.Services.Dialog;

public enum DialogButtons
{
    Ok,
    OkCancel,
    None
}
