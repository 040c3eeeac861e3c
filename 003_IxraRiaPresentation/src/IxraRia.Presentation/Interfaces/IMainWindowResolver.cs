/*
 * Looks up a Window; the result is nullable, so callers must handle null.
 */
using Avalonia.Controls;

namespace IxraRia.Presentation.Interfaces;

public interface IMainWindowResolver
{
    Window? Resolve();
}
