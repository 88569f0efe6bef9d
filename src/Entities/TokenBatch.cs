namespace ApplicationCore.Entities;

/// <summary>
/// A manufacturing batch of one product: the serial numbers StartSerialNumber to EndSerialNumber,
/// both included.
/// </summary>
public class TokenBatch
{
    public int TokenBatchId { get; set; }

    public string BatchName { get; set; }

    public int TokenProductId { get; set; }

    public long StartSerialNumber { get; set; }

    public long EndSerialNumber { get; set; }

    public DateTime DateOfBirth { get; set; }

    public int AverageTimeSkewInSecondsPerYear { get; set; }
}
