using System.ComponentModel;

namespace IxraRia.Presentation.ViewModels.MultiFileUpload;

/// <summary>
/// Contract for viewmodels participating in the upload rename-editor
/// coordination. The only member the coordination code needs is
/// <see cref="IsEditing"/>.
/// </summary>
public interface IInlineEditViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Read-only here. Implementers raise PropertyChanged when it changes so coordinators notice.
    /// </summary>
    bool IsEditing { get; }
}
