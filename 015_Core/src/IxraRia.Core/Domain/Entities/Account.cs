/*
 * Account entity whose identity is its numeric Id: equality and hashing look only at Id, so two
 * accounts with different names but the same Id count as equal. Update copies incoming values only
 * when FieldsDiffer reports a change, and its boolean result tells the caller whether anything was
 * written. Equals also accepts a bare long, so an Account can be matched directly against an id.
 */
using Newtonsoft.Json;
using System.Diagnostics.CodeAnalysis;
using IxraRia.Core.Domain.Entities.Base;
using IxraRia.Core.Domain.ValueObjects;
using IxraRia.Common.Extensions;
namespace IxraRia.Core.Domain.Entities;


public class Account : IHasId
{
    public Account() { }

    /// <summary>
    /// Copy constructor; unlike Update, it also copies Id, Email, CreatedAt and Policy.
    /// </summary>
    public Account(Account account)
    {
        Id = account.Id;
        Code = account.Code;
        FullName = account.FullName;
        Status = account.Status;
        Email = account.Email;
        Url = account.Url;
        UpdatedAt = account.UpdatedAt;
        CreatedAt = account.CreatedAt;
        TreeNodesUpdatedAt = account.TreeNodesUpdatedAt;
        IsArchived = account.IsArchived;
        Policy = account.Policy;
    }

    public required long Id { get; init; }
    public required string Code { get; set; }
    public required string FullName { get; set; }
    public AccountPolicy Policy { get; set; }
    public string Status { get; set; }
    public string? Email { get; set; }
    public string? Url { get; set; }

    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public DateTime TreeNodesUpdatedAt { get; set; }
    public bool IsArchived { get; set; }

    /// <summary>
    /// Email, Policy and CreatedAt are neither compared nor copied, so an incoming account that
    /// differs only in those fields returns false and leaves this instance unchanged.
    /// </summary>
    public bool Update(Account account)
    {
        if (FieldsDiffer(account))
        {
            this.Code = account.Code;
            this.FullName = account.FullName;
            this.Status = account.Status;
            this.Url = account.Url;
            this.UpdatedAt = account.UpdatedAt;
            this.IsArchived = account.IsArchived;
            this.TreeNodesUpdatedAt = account.TreeNodesUpdatedAt;
            return true;
        }
        return false;
    }

    public bool FieldsDiffer(Account account)
    {
        if (this.Code != account.Code
            || this.FullName != account.FullName
            || this.Status != account.Status
            || this.Url != account.Url
            || this.UpdatedAt != account.UpdatedAt
            || this.IsArchived != account.IsArchived
            || this.TreeNodesUpdatedAt != account.TreeNodesUpdatedAt)

        {
            return true;
        }
        return false;
    }
    public override string ToString()
    {
        return $"{Code} {Id} name:{FullName.Quotes()} archived:{IsArchived} upd_at:{UpdatedAt} tree_upd_at:{TreeNodesUpdatedAt}";
    }

    public override int GetHashCode()
    {
        return Id.GetHashCode();
    }

    /// <summary>
    /// A boxed long is matched against Id, so for an account with Id 42, Equals(42L) is true; any
    /// other type returns false.
    /// </summary>
    public override bool Equals(object other)
    {
        if (other is null)
        {
            return false;
        }

        if (other is long otherIdNum)
        {
            return this.Id == otherIdNum;
        }

        if (other is Account account)
        {
            return this.Id == account.Id;
        }

        return false;
    }
}
