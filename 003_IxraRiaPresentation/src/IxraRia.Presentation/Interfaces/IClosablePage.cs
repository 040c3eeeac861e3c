/*
 * Marks a page that can be told to close through one method.
 */
namespace IxraRia.Presentation.Interfaces;

public interface IClosablePage
{
    void Close();
}
