/*
 * Holds an account's id, code, source and editable name, and caches the name split into words with
 * codes removed.
 */
using ReactiveUI;
using IxraRia.Core.Domain.Helpers;

namespace IxraRia.Presentation.ViewModels.Uploads;

public sealed class AccountViewModel : ViewModelBase {
    private string _name;
    private string[] _nameWords;

    public AccountViewModel(long id, string fullName, string code = "",
        AccountSource source = AccountSource.Remote) {
        Id = id;
        _name = fullName;
        Code = code;
        Source = source;
    }

    public long Id { get; }

    public AccountSource Source { get; }

    public string Name {
        get => _name;
        set {
            this.RaiseAndSetIfChanged(ref _name, value);
            // Clearing the cache makes NameWords recompute from the new name on its next read.
            _nameWords = null;
        }
    }

    public string Code { get; }

    /// <summary>
    /// Computed lazily from the current Name on first access and reused until Name is set again.
    /// </summary>
    internal string[] NameWords =>
        _nameWords ??= AccountHelper.SplitName(AccountHelper.RemoveCodes(Name));

    public override string ToString() => Name;
}
