namespace ApplicationCore.Entities.Email;

/// <summary>
/// An image sent inline with an email message.
/// </summary>
public class EmailImageAttachment
{
    public string ImageName { get; set; }
    public string ImageFileExtension { get; set; }
    public byte[] ImageBinaryData { get; set; }
}
