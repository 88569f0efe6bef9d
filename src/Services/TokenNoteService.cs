/*
 * Reads, adds and removes notes on tokens, and checks the caller's permissions claim against the
 * owning token through PermissionsHelper, with a different operation code for each action. Reading
 * throws when the token is missing or permission is refused. Adding and deleting instead report
 * every failure, including unexpected exceptions, as a result with Success false and an
 * ErrorMessage.
 */
using ApplicationCore.Authorization;
using ApplicationCore.Entities;
using ApplicationCore.Interfaces;
using ApplicationCore.Requests;
using ApplicationCore.Results;
using ApplicationCore.Specifications;

namespace ApplicationCore.Services
{
    public class TokenNoteService : ITokenNoteService
    {
        private readonly IAsyncRepository<TokenNote> _asyncTokenNoteRepository;
        private readonly IAsyncRepository<Token> _asyncTokenRepository;

        public TokenNoteService(
            IAsyncRepository<TokenNote> asyncTokenNoteRepository, 
            IAsyncRepository<Token> asyncTokenRepository)
        {
            _asyncTokenNoteRepository = asyncTokenNoteRepository;
            _asyncTokenRepository = asyncTokenRepository;
        }

        /// <summary>
        /// The specification loads the token together with its notes so that token.Notes can be
        /// sorted here. The result is a new list ordered newest first by DateCreated.
        /// </summary>
        public async Task<ICollection<TokenNote>> GetTokenNotes(TokenGetNotesRequest request)
        {
            var token = await _asyncTokenRepository.FirstOrDefaultAsync(new TokenWithNotesSpecification(request.TokenId));

            if(token == null)
            {
                throw new ArgumentException("Token not found");
            }

            // This check runs only after the token is found, so a missing token raises
            // ArgumentException rather than AuthorizationException.
            if(!await PermissionsHelper.CanUserOperateResource(request.PermissionsClaimValue, token, "RD"))
            {
                throw new AuthorizationException("You are not authorized to read notes for this token");
            }

            return token.Notes.OrderByDescending(x => x.DateCreated).ToList();
        }

        /// <summary>
        /// The checks run in a fixed order and the first one that fails decides the message: the
        /// token exists, the caller may add notes, the comment is not blank, and the comment is at
        /// most 300 characters.
        /// </summary>
        public async Task<TokenAddNoteResult> CreateNote(TokenCreateNoteRequest request)
        {
            try
            {
                var token = await _asyncTokenRepository.GetByIdAsync(request.TokenId);

                if (token == null)
                {
                    return new TokenAddNoteResult()
                    {
                        Success = false,
                        ErrorMessage = "Token not found"
                    };
                }

                // Permission is checked before the comment is validated, so an unauthorized caller
                // who sends an empty comment gets the authorization message.
                if (!await PermissionsHelper.CanUserOperateResource(request.PermissionsClaimValue, token, "AN"))
                {
                    return new TokenAddNoteResult()
                    {
                        Success = false,
                        ErrorMessage = "You are not authorized to add notes to this token"
                    };
                }
                else if (String.IsNullOrWhiteSpace(request.Comment))
                {
                    return new TokenAddNoteResult()
                    {
                        Success = false,
                        ErrorMessage = "Comment cannot be empty!",
                    };
                }
                else if (request.Comment.Length > 300)
                {
                    // A comment of exactly 300 characters is accepted and one of 301 is rejected;
                    // a whitespace-only comment has already been rejected above.
                    return new TokenAddNoteResult()
                    {
                        Success = false,
                        ErrorMessage = "Comment cannot exceed 300 characters!",
                    };
                }

                // TokenId and OrgId come from the loaded token rather than from the request, so
                // the note is filed under the token's own organisation.
                var tokenNote = new TokenNote(token.TokenId, token.OrgId, request.NameOfUserMakingRequest, request.Comment);

                await _asyncTokenNoteRepository.AddAsync(tokenNote);

                return new TokenAddNoteResult()
                {
                    Success = true,
                };
            }
            catch (Exception ex)
            {
                // Any exception from the repositories or the permission check becomes a failed
                // result with the exception message appended, so callers never receive it as a
                // throw.
                return new TokenAddNoteResult()
                {
                    Success = false,
                    ErrorMessage = "An unexpected error occured whilst trying to add a note to the token. " + ex.Message,
                };
            }
        }

        /// <summary>
        /// The note is looked up first and then its owning token through the note's TokenId,
        /// because permission is checked against the token, not the note.
        /// </summary>
        public async Task<TokenNoteDeletionResult> DeleteNote(TokenNoteDeletionRequest request)
        {
            try
            {
                var tokenNote = await _asyncTokenNoteRepository.GetByIdAsync(request.TokenNoteId);

                if (tokenNote == null)
                    return new TokenNoteDeletionResult()
                    {
                        Success = false,
                        ErrorMessage = "Token note not found"
                    };

                var token = await _asyncTokenRepository.GetByIdAsync(tokenNote.TokenId);

                if (token == null)
                    return new TokenNoteDeletionResult()
                    {
                        Success = false,
                        ErrorMessage = "Token not found"
                    };

                if (!await PermissionsHelper
                    .CanUserOperateResource(request.PermissionsClaimValue, token, "RN"))
                {
                    return new TokenNoteDeletionResult()
                    {
                        Success = false,
                        ErrorMessage = "You are not authorized to add notes to this token record"
                    };
                }

                // This line is reached only when both the note and its token exist and the caller
                // holds the removal permission on that token.
                await _asyncTokenNoteRepository.DeleteAsync(tokenNote);

                return new TokenNoteDeletionResult()
                {
                    Success = true
                };
            }
            catch (Exception ex)
            {
                return new TokenNoteDeletionResult()
                {
                    Success = false,
                    ErrorMessage = "An unexpected error occured whilst trying to remove note from the token. " + ex.Message
                };
            }
        }
    }
}
