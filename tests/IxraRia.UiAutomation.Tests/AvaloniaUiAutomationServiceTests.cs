using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;

namespace IxraRia.UiAutomation.Tests;

public class AvaloniaUiAutomationServiceTests
{
    private sealed class SingleWindowResolver(Window window) : IWindowResolver
    {
        public Window? Resolve(string? windowId) => string.IsNullOrEmpty(windowId) || windowId == window.Name ? window : null;
        public Window? ResolveMain() => window;
    }

    private static T WithId<T>(T control, string automationId) where T : Control
    {
        AutomationProperties.SetAutomationId(control, automationId);
        return control;
    }

    [AvaloniaFact]
    public async Task Elements_are_found_by_automation_id_typed_into_and_tapped()
    {
        var clicks = 0;
        var button = WithId(new Button { Content = "Upload" }, "upload-button");
        button.Click += (_, _) => clicks++;
        var name = WithId(new TextBox(), "folder-name");
        var window = new Window { Name = "main", Content = new StackPanel { Children = { name, button } } };
        window.Show();
        var service = new AvaloniaUiAutomationService(new SingleWindowResolver(window));

        Assert.True((await service.SetValue("folder-name", "Receipts")).IsOk);
        Assert.True((await service.Tap("upload-button")).IsOk);
        var found = await service.FindElement("folder-name");

        Assert.Equal("Receipts", name.Text);
        Assert.Equal(1, clicks);
        Assert.True(found.IsOk);
        Assert.Equal("Receipts", found.Value!.Text);
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_missing_or_ambiguous_target_is_reported_not_acted_on()
    {
        var window = new Window
        {
            Content = new StackPanel { Children = { WithId(new Button(), "twin"), WithId(new Button(), "twin") } }
        };
        window.Show();
        var service = new AvaloniaUiAutomationService(new SingleWindowResolver(window));

        Assert.Equal(UiActionResult.NotFound, (await service.Tap("absent")).Outcome);
        Assert.Equal(UiActionResult.NotInteractable, (await service.Tap("twin")).Outcome);
        Assert.Equal(UiActionResult.NotFound, (await service.Tap("twin", windowId: "other")).Outcome);
        window.Close();
    }
}
