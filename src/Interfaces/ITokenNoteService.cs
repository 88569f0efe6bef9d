using System.Collections;
using ApplicationCore.Entities;
using ApplicationCore.Requests;
using ApplicationCore.Results;

namespace ApplicationCore.Interfaces;

/// <summary>
/// Covers notes on tokens, which may be written by users or by administrators.
/// </summary>
public interface ITokenNoteService
{
    /// <summary>
    /// Creates a note against a token.
    /// The note is ether associated with a user when userUuid is passed or a administrator when no userUuid is passed
    /// </summary>
    Task<TokenAddNoteResult> CreateNote(TokenCreateNoteRequest request);

    /// <summary>
    /// Get notes for a token
    /// </summary>
    Task<ICollection<TokenNote>> GetTokenNotes(TokenGetNotesRequest request);

    /// <summary>
    /// Deletes a note by its Id
    /// </summary>
    Task<TokenNoteDeletionResult> DeleteNote(TokenNoteDeletionRequest request);
}
