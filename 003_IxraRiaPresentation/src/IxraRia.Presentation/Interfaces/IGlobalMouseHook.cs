/*
 * Registers a click callback that receives two integers, and removes it with UnHook.
 */
namespace IxraRia.Presentation.Interfaces;

public interface IGlobalMouseHook
{
    void SetHook(Action<int, int> onClick);
    void UnHook();
}
