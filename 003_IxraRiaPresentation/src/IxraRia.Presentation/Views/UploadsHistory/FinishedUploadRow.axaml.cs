/*
 * Reports a successful finished upload row to the SetFocus callback when the pointer enters or
 * presses it, and clears that callback once the row leaves the logical tree.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using IxraRia.Presentation.Models;
using IxraRia.Presentation.Utils;
using IxraRia.Presentation.ViewModels.UploadsHistory;
#pragma warning disable CA1001 // Won't be disposed: Avalonia event is never unsubscribed anyway

namespace IxraRia.Presentation.Views.UploadsHistory;

public partial class FinishedUploadRow : UploadRowControl
{
	protected override void OnDetachedFromLogicalTree(LogicalTreeAttachmentEventArgs e)
	{
		base.OnDetachedFromLogicalTree(e);
		// A detached row then no longer raises focus requests or keeps a reference to the
		// callback.
		SetFocus = null;
	}

	protected override void OnPointerEntered(PointerEventArgs e)
	{
		base.OnPointerEntered(e);
		FocusOperationFile();
	}

	protected override void OnPointerPressed(PointerPressedEventArgs e)
	{
		base.OnPointerPressed(e);
		FocusOperationFile();
	}

	private void FocusOperationFile()
	{
		// Rows in any other state, or with any other DataContext, are ignored.
		if (DataContext is FinishedUploadRowViewModel { State: UploadState.Success } vm)
		{
			SetFocus?.Invoke(vm);
		}
	}
}
