using IxraRia.Presentation.ViewModels.Uploads;

namespace IxraRia.Presentation.Controls.MultiFileUpload;

/// <summary>
/// An entry of the account drop-down: a group header (<see cref="AccountComboBoxGroup"/>) or an account
/// (<see cref="AccountComboBoxItem"/>).
/// </summary>
public interface IAccountComboBoxItem
{
}

/// <summary>
/// A group header of the account drop-down ("Frequently selected", "All accounts").
/// </summary>
public sealed class AccountComboBoxGroup(string text, string key) : IAccountComboBoxItem
{
    public string Text { get; } = text;

    public string Key { get; } = key;
}

/// <summary>
/// An account of the account drop-down.
/// </summary>
public sealed class AccountComboBoxItem(AccountViewModel account) : IAccountComboBoxItem
{
    public AccountViewModel Account { get; } = account;
}
