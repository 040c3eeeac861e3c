/*
 * Carries the fields for one contact to create; the constructor copies its five string arguments
 * into settable properties without checks.
 */
namespace IxraRia.Domain.ApiArgs.Dto;

/// <summary>
/// Represents the DTO for contact creation.
/// </summary>
public class CreateContactDto
{
    /// <summary>
    /// Argument order is id, contactName, firstName, lastName, email, so positional calls must
    /// follow it.
    /// </summary>
    public CreateContactDto(string id, string contactName, string firstName, string lastName, string contactEmail)
    {
        Id = id;
        FirstName = firstName;
        LastName = lastName;
        ContactName = contactName;
        ContactEmail = contactEmail;
    }

    public string Id { get; set; }

    public string FirstName { get; set; }

    public string LastName { get; set; }

    public string ContactName { get; set; }

    public string ContactEmail { get; set; }
}
