namespace ApplicationCore.Entities;

public class TokenNote
{
    private TokenNote()
    {
    }

    /// <summary>
    /// DateCreated is set to the current UTC time.
    /// </summary>
    public TokenNote(int tokenId, int orgId, string createdBy, string comment)
    {
        TokenId = tokenId;
        OrgId = orgId;
        CreatedBy = createdBy;
        Comment = comment;
        DateCreated = DateTime.UtcNow;
    }

    public int TokenNoteId { get; set; }

    public int TokenId { get; set; }

    public int OrgId { get; set; }

    /// <summary>
    /// The name of the user who wrote the note.
    /// </summary>
    public string CreatedBy { get; set; }

    public string Comment { get; set; }

    public DateTime DateCreated { get; set; }
}
