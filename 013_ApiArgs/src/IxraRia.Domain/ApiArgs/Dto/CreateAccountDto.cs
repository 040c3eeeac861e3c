/*
 * Holds mutable account-creation fields plus a contact list that starts empty and can be replaced
 * whole through SetContacts or the property setter.
 */
namespace IxraRia.Domain.ApiArgs.Dto;

using Core.Domain.ValueObjects;

/// <summary>
/// Represents the DTO for account creation.
/// </summary>
public class CreateAccountDto
{
    public CreateAccountDto(string accountName, string firstName, string lastName, string companyName, AccountType accountType)
    {
        AccountName = accountName;
        FirstName = firstName;
        LastName = lastName;
        CompanyName = companyName;
        AccountType = accountType;
        // Empty, not null, until replaced.
        ContactDtoList = new List<CreateContactDto>();
    }

    public string AccountName { get; set; }

    public string FirstName { get; set; }

    public string LastName { get; set; }

    public string CompanyName { get; set; }

    public AccountType AccountType { get; set; }

    public List<CreateContactDto> ContactDtoList { get; set; }

    /// <summary>
    /// Swaps in the caller's list reference instead of copying it; passing null leaves the list
    /// null.
    /// </summary>
    public void SetContacts(List<CreateContactDto> contacts)
    {
        ContactDtoList = contacts;
    }
}
