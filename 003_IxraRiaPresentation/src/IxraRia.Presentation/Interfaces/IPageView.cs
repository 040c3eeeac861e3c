/*
 * Exposes the read-only ShowBack flag that a page view reports.
 */
namespace IxraRia.Presentation.Interfaces;

public interface IPageView
{
    bool ShowBack { get; }
}
