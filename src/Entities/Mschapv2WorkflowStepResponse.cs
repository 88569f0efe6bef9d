namespace ApplicationCore.Entities;

/// <summary>
/// An MS-CHAPv2 answer: the challenge and the response bytes, checked without seeing the code.
/// </summary>
public class Mschapv2WorkflowStepResponse
{
    public byte[]? Challenge { get; set; }
    public byte[] Response { get; set; }
}
