namespace ApplicationCore.Entities;

/// <summary>
/// PIN of a FIDO token assignment, kept until PinRecordDeletionDueDate.
/// </summary>
public class FidoTokenAssignmentPin
{
    public int FidoTokenAssignmentPinId { get; set; }
    public int TokenAssignmentId { get; set; }
    public TokenAssignment TokenAssignment { get; set; }
    public string Pin { get; set; }
    public DateTime Created { get; set; }
    public DateTime PinRecordDeletionDueDate { get; set; }
}
