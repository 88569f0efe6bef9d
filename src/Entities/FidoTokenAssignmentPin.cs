namespace ApplicationCore.Entities;

public class FidoTokenAssignmentPin
{
}
