/*
 * Read-only firm entry holding an id, a name and an optional last login. TimeFromPreviousLogin is
 * measured against DateTime.UtcNow once, at construction, and is null when there is no login.
 */
namespace IxraRia.Presentation.ViewModels;

public class FirmViewModel : ViewModelBase
{
    public FirmViewModel(long id, string name, DateTime? lastLoginDate)
    {
        Id = id;
        Name = name;
        LastLoginDate = lastLoginDate;

        if(LastLoginDate.HasValue)
        {
            TimeFromPreviousLogin = DateTime.UtcNow - LastLoginDate.Value;
        }
    }

    public long Id { get; }

    public string Name { get; }

    public DateTime? LastLoginDate { get; }

    public TimeSpan? TimeFromPreviousLogin { get; }
}
