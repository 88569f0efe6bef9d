namespace ApplicationCore.Entities.Email;

public class EmailMessage
{
    public List<EmailAddress> ToAddresses { get; set; } = new List<EmailAddress>();
    public List<EmailAddress> BccAddresses { get; set; } = new List<EmailAddress>();
    public string Subject { get; set; }

    /// <summary>
    /// HTML body. An inline image is referenced as "cid:{key}" with the key of its attachment.
    /// </summary>
    public string Content { get; set; }

    public Dictionary<string, EmailImageAttachment> EmailImageAttachments { get; set; } = new Dictionary<string, EmailImageAttachment>();
}
