using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;

namespace IxraRia.Presentation.Controls.Toggle
{
    public class LanneTecToggleSwitch : ToggleSwitch {
        
        /// <summary>
        /// If you define ToggleSwitch.OnContent and ToggleSwitch.OffContent, the toggle switch will have horizontal labels
        /// and the toggle button will take the whole space of the Toggle Switch without these external labels.
        /// That's an issue because we won't have a good focus highlight.
        /// The toggle button should take the available width without the labels.
        /// So, we need to clear OnContent and OffContent to solve the mentioned issues.
        /// </summary>
        protected override void OnApplyTemplate(TemplateAppliedEventArgs e) {
            base.OnApplyTemplate(e);
            // Runs after base, so OnContent or OffContent values from XAML or styles are discarded
            // every time the template is applied.
            OnContent = null;
            OffContent = null;
        }
    }
}
