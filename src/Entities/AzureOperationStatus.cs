/*
 * Status of an operation, with creation and last action times held as offsets alongside status
 * text.
 */
namespace ApplicationCore.Entities;

public class AzureOperationStatus
{
    public string Id { get; set; }
    public DateTimeOffset CreatedDateTime { get; set; }
    public DateTimeOffset LastActionTime { get; set; }
    public string Status { get; set; }
}
