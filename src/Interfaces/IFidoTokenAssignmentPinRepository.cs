/*
 * Removes the FIDO token assignment PINs that are due for deletion; the call takes no arguments.
 */
namespace ApplicationCore.Interfaces;

public interface IFidoTokenAssignmentPinRepository
{
    Task DeleteFidoTokenAssignmentPinsThatAreDueForDeletion();
}
