/*
 * Base for global pages: each states its page type and may refresh data before display.
 */
using IxraRia.Presentation.Services;

namespace IxraRia.Presentation.ViewModels;

public abstract class GlobalPageViewModel : ViewModelBase
{
    public abstract GlobalAppPageType GlobalPageType { get; }
        
    public virtual void UpdateDataBeforeDisplay() { }
}
