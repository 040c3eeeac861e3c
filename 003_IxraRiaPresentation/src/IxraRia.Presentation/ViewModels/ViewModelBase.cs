/*
 * Common base for the view models, giving them ReactiveUI property-change notification.
 */
#pragma warning disable IDE0130

using ReactiveUI;

namespace IxraRia.Presentation.ViewModels;

public abstract class ViewModelBase : ReactiveObject;
