/*
 * A contact person of an organisation in a given role; the public constructor sets every detail
 * except the alert flag.
 */
using ApplicationCore.Enums;

namespace ApplicationCore.Entities;

public class Contact
{
    public Contact(Organisation organisation, ContactRole contactRole, string firstName, string lastName, string emailAddress, string mobileNumber)
    {
        // Only the Organisation navigation is set here, not OrgId.
        Organisation = organisation;
        ContactRole = contactRole;
        FirstName = firstName;
        LastName = lastName;
        EmailAddress = emailAddress;
        MobileNumber = mobileNumber;
    }

    /// <summary>
    /// Code outside the class cannot call this parameterless constructor, which leaves every
    /// property at its default.
    /// </summary>
    private Contact()
    {
    }

    public int ContactId { get; set; }
    public int OrgId { get; set; }
    public Organisation Organisation { get; set; }
    public ContactRole ContactRole { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string EmailAddress { get; set; }
    public string MobileNumber { get; set; }
    /// <summary>
    /// The constructor does not set this flag, so a new contact starts with it false.
    /// </summary>
    public bool RecieveSystemAlerts { get; set; }
}
