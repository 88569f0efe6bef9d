/*
 * Removes token assignments from Okta users in bulk, reports progress through OnTaskProgress and
 * records each outcome in the activity log. One list of requests is filtered in stages: a license
 * check, token product resolution, detection of duplicate UPNs and tokens, Okta user lookup with
 * permission checks, and then local token and assignment lookup. Each stage rejects a request by
 * adding a result with its RequestId to the failed list, and later stages recompute the remaining
 * requests by excluding those ids, so the code relies on RequestId being unique. Assignments that
 * survive are removed in Okta in batches of 30, their database records are deleted, and their
 * tokens can be queued for one SafeID App removal call.
 */
using ApplicationCore.Authorization;
using ApplicationCore.Entities;
using ApplicationCore.EventArguments;
using ApplicationCore.Exceptions;
using ApplicationCore.Helpers;
using ApplicationCore.Interfaces;
using ApplicationCore.Requests;
using ApplicationCore.Specifications;
using Ardalis.Specification;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using Microsoft.VisualBasic;
using ApplicationCore.Enums;
using ApplicationCore.Results;
using Token = ApplicationCore.Entities.Token;

namespace ApplicationCore.Services
{
	public partial class UserTokenAssignmentService : IUserTokenAssignmentService
	{
		/// <summary>
		/// The method returns no result. The caller receives the report only through the final
		/// OnTaskProgress event, whose Finished flag is true both on the license-failure exit and
		/// at the normal end.
		/// </summary>
		public async Task BulkOktaTokenUnassignment(OktaBulkTokenUnassignmentRequest oktaBulkTokenUnassignmentRequest)
		{
			OnTaskProgress(this, new ProgressEventArgs { Finished = false, Message = "Bulk Unassignment started" });
			// The start is logged before the license check, so a rejected run still leaves a
			// started entry followed by the license error entry.
			await _activityLogService.Log(oktaBulkTokenUnassignmentRequest.OrgId, oktaBulkTokenUnassignmentRequest.NameOfUserMakingRequest, "", oktaBulkTokenUnassignmentRequest.IdentitySourceId, oktaBulkTokenUnassignmentRequest.ServiceType, "Bulk Unassignment Started", ErrorType.Success, ActivityType.BulkUnassignment);
			// AdminConsole requests are checked against the UnprotectedOU license type, and every
			// other service type against ProtectedIdentity.
			if (!await _licenseService.DoesOrganisationHaveEnoughLicenses(oktaBulkTokenUnassignmentRequest.OrgId, oktaBulkTokenUnassignmentRequest.ServiceType == ServiceType.AdminConsole ? LicenseType.UnprotectedOU : LicenseType.ProtectedIdentity))
			{
				await _activityLogService.Log(oktaBulkTokenUnassignmentRequest.OrgId, oktaBulkTokenUnassignmentRequest.NameOfUserMakingRequest, "", oktaBulkTokenUnassignmentRequest.IdentitySourceId, oktaBulkTokenUnassignmentRequest.ServiceType, "Organisation does not have enough license to perform this action", ErrorType.InsufficientLicensesError, ActivityType.BulkUnassignment);
				// The report is a fresh empty result, so every count keeps its default and no
				// request has been touched.
				OnTaskProgress(this, new ProgressEventArgs { Finished = true, Message = "Your organisation does not have enough licenses to perform this action", TaskReport = new BulkTokensActionResult() });
				return;
			}

			// The organisation is used only later, to build the SafeID App removal request.
			var organisation = await _asyncOrganisationRepository.GetByIdAsync(oktaBulkTokenUnassignmentRequest.OrgId);

			// All token products are loaded once and matched in memory for each request below.
			var tokenProducts = await _asyncTokenProductRepository.ListAllAsync();
			var finalResult = new BulkTokensActionResult();
			finalResult.TokenIdentifierType = oktaBulkTokenUnassignmentRequest.TokenIdentifierType;
			// This is the full input count, including requests rejected later. The success count
			// at the end is derived from it.
			finalResult.NumberOfRequestsProcessed = oktaBulkTokenUnassignmentRequest.BulkTokenRequests.Count;

			// Only serial-number requests need a product id. Asset-number lookups reach the
			// product through the token itself.
			if (oktaBulkTokenUnassignmentRequest.TokenIdentifierType == TokenIdentifierType.SerialNumber)
			{
				foreach (var request in oktaBulkTokenUnassignmentRequest.BulkTokenRequests)
				{
					// Matching ignores case and trims the request's codes but not the stored ones,
					// so a request code " ABC " matches a stored "abc". SingleOrDefault throws if
					// two products share all three codes.
					var findTokenProduct = tokenProducts.Where(x => x.ManufacturerCode.ToLower() == request.ManufacturerCode.Trim().ToLower()
																&& x.ProductCode.ToLower() == request.ProductCode.Trim().ToLower()
																&& x.ModelCode.ToLower() == request.ModelCode.Trim().ToLower())
														.SingleOrDefault();

					if (findTokenProduct == null)
					{
						var failedResult = new BulkTokenActionResult
						{
							Error = "Token Product not found",
							Upn = request.Upn,
							ManufacturerCode = request.ManufacturerCode,
							ModelCode = request.ModelCode,
							ProductCode = request.ProductCode,
							RequestId = request.RequestId,
							SerialNumber = request.SerialNumber,
							AssetNumber = request.AssetNumber
						};
						finalResult.FailedBulkTokenActionResults.Add(failedResult);
					}
					else
					{
						// The resolved id is written back onto the request object, so the serial
						// duplicate check and the token lookup read it from there.
						request.TokenProductId = findTokenProduct.TokenProductId;
					}
				}
			}

			var upnsThatAreDuplicated = oktaBulkTokenUnassignmentRequest.BulkTokenRequests.GroupBy(x => x.Upn, StringComparer.OrdinalIgnoreCase)
													  .Where(g => g.Count() > 1)
													  .Select(x => x.Key).ToList();

			// Requests that already failed, such as those with an unknown product, are skipped, so
			// this stage adds at most one failure per RequestId.
			foreach (var duplicateRequest in oktaBulkTokenUnassignmentRequest.BulkTokenRequests.Where(x => upnsThatAreDuplicated.Contains(x.Upn, StringComparer.OrdinalIgnoreCase) && !finalResult.FailedBulkTokenActionResults.Any(n => n.RequestId == x.RequestId)))
			{
				var failedResult = new BulkTokenActionResult
				{
					Upn = duplicateRequest.Upn,
					ManufacturerCode = duplicateRequest.ManufacturerCode,
					ModelCode = duplicateRequest.ModelCode,
					ProductCode = duplicateRequest.ProductCode,
					SerialNumber = duplicateRequest.SerialNumber,
					Error = "Duplicate UPN",
					RequestId = duplicateRequest.RequestId,
					AssetNumber = duplicateRequest.AssetNumber
				};
				finalResult.FailedBulkTokenActionResults.Add(failedResult);
			}


			switch (oktaBulkTokenUnassignmentRequest.TokenIdentifierType)
			{
				case TokenIdentifierType.SerialNumber:
					// Duplicates are keyed on the serial and the resolved product id together, so
					// the same serial under two different products is allowed.
					var duplicateProductSerials = oktaBulkTokenUnassignmentRequest.BulkTokenRequests
														  .GroupBy(x => new { x.SerialNumber, x.TokenProductId })
														  .Where(g => g.Count() > 1)
														  .Select(x => x.Key).ToList();

					foreach (var duplicateRequest in oktaBulkTokenUnassignmentRequest.BulkTokenRequests.Where(x => duplicateProductSerials.Any(dps => dps.SerialNumber == x.SerialNumber && dps.TokenProductId == x.TokenProductId)
																		   && !finalResult.FailedBulkTokenActionResults.Any(n => n.RequestId == x.RequestId)))
					{
						var failedResult = new BulkTokenActionResult
						{
							Upn = duplicateRequest.Upn,
							ManufacturerCode = duplicateRequest.ManufacturerCode,
							ModelCode = duplicateRequest.ModelCode,
							ProductCode = duplicateRequest.ProductCode,
							SerialNumber = duplicateRequest.SerialNumber,
							Error = "Duplicate Token Product/Serial",
							RequestId = duplicateRequest.RequestId,
							AssetNumber = duplicateRequest.AssetNumber
						};
						finalResult.FailedBulkTokenActionResults.Add(failedResult);
					}
					break;
				case TokenIdentifierType.AssetNumber:
					// Asset numbers are grouped with default string equality, so unlike UPNs this
					// check is case-sensitive: "AB1" and "ab1" are not duplicates.
					var duplicateAssetNumbers = oktaBulkTokenUnassignmentRequest.BulkTokenRequests
														  .GroupBy(x => new { x.AssetNumber })
														  .Where(g => g.Count() > 1)
														  .Select(x => x.Key).ToList();

					foreach (var duplicateRequest in oktaBulkTokenUnassignmentRequest.BulkTokenRequests.Where(x => duplicateAssetNumbers.Any(dps => x.AssetNumber == dps.AssetNumber)
																		   && !finalResult.FailedBulkTokenActionResults.Any(n => n.RequestId == x.RequestId)))
					{
						var failedResult = new BulkTokenActionResult
						{
							Upn = duplicateRequest.Upn,
							ManufacturerCode = duplicateRequest.ManufacturerCode,
							ModelCode = duplicateRequest.ModelCode,
							ProductCode = duplicateRequest.ProductCode,
							SerialNumber = duplicateRequest.SerialNumber,
							Error = "Duplicate asset number",
							AssetNumber = duplicateRequest.AssetNumber,
							RequestId = duplicateRequest.RequestId
						};
						finalResult.FailedBulkTokenActionResults.Add(failedResult);
					}
					break;
				default:
					// Any other identifier type throws here, after the started log entry but
					// before any Okta call.
					throw new NotImplementedException();
			}

			// The identity source is cast to OktaIdentitySource below, and the explicit cast
			// throws InvalidCastException for any other kind of source.
			var identitySource = (await _asyncIdentitySourceRepository.GetByIdAsync(oktaBulkTokenUnassignmentRequest.IdentitySourceId))!;

			// Only requests with no failure so far are sent to Okta. This filter is recomputed
			// after each stage because failures are appended as they are found.
			var requestsToProcess = oktaBulkTokenUnassignmentRequest.BulkTokenRequests.Where(x => !finalResult.FailedBulkTokenActionResults.Any(z => z.RequestId == x.RequestId)).ToList();

			// Each lookup result carries the request it came from, which is how the failures below
			// are attributed to a RequestId.
			var userLookUpResults = await GetUsersFromOkta((OktaIdentitySource)identitySource, requestsToProcess);

			var oktaUsersByLogin = new Dictionary<string, OktaUser>(StringComparer.OrdinalIgnoreCase);

			foreach (var userLookupResult in userLookUpResults)
			{

				// A lookup fails when it has error text or no user. The error text is preferred,
				// and a generic message is used when only the user is missing.
				if (!string.IsNullOrWhiteSpace(userLookupResult.Error) || userLookupResult.OktaUser == null)
				{
					var error = string.IsNullOrWhiteSpace(userLookupResult.Error) ? "User not found in okta" : userLookupResult.Error;

					var failedResult = new BulkTokenActionResult
					{
						Upn = userLookupResult.Request.Upn,
						ManufacturerCode = userLookupResult.Request.ManufacturerCode,
						ModelCode = userLookupResult.Request.ModelCode,
						ProductCode = userLookupResult.Request.ProductCode,
						SerialNumber = userLookupResult.Request.SerialNumber,
						Error = error,
						RequestId = userLookupResult.Request.RequestId,
						AssetNumber = userLookupResult.Request.AssetNumber
					};
					finalResult.FailedBulkTokenActionResults.Add(failedResult);
					continue;
				}

				// Users who pass the "USN" permission check are indexed by Okta login, ignoring
				// case. The token loop later looks them up by the request UPN, so it succeeds only
				// when that login equals the UPN ignoring case.
				if (await PermissionsHelper.CanUserOperateResource(oktaBulkTokenUnassignmentRequest.PermissionsClaimValue, userLookupResult.OktaUser, "USN"))
				{
					oktaUsersByLogin.Add(userLookupResult.OktaUser.Profile.Login, userLookupResult.OktaUser);
				}
				else
				{
					var failedResult = new BulkTokenActionResult
					{
						Upn = userLookupResult.Request.Upn,
						ManufacturerCode = userLookupResult.Request.ManufacturerCode,
						ModelCode = userLookupResult.Request.ModelCode,
						ProductCode = userLookupResult.Request.ProductCode,
						SerialNumber = userLookupResult.Request.SerialNumber,
						Error = "You are not authorized to unassign Tokens from this user",
						RequestId = userLookupResult.Request.RequestId,
						AssetNumber = userLookupResult.Request.AssetNumber
					};
					finalResult.FailedBulkTokenActionResults.Add(failedResult);
				}
			}

			// Recomputed so that users who were not found or not permitted drop out before any
			// token lookup.
			requestsToProcess = oktaBulkTokenUnassignmentRequest.BulkTokenRequests.Where(x => !finalResult.FailedBulkTokenActionResults.Any(z => z.RequestId == x.RequestId)).ToList();

			var unassignmentRequests = new List<Tuple<TokenAssignment, BulkTokenRequest>>();

			foreach (var tokenAssignmentRequest in requestsToProcess)
			{
				try
				{
					// The indexer throws KeyNotFoundException when the UPN is not a key. The catch
					// below turns its message into the request's error. The null check covers only
					// a stored null value.
					var oktaUser = oktaUsersByLogin[tokenAssignmentRequest.Upn];
					if (oktaUser == null) throw new ApplicationException("User not found in Okta");

					int? tokenId = null;

					// An InvalidOperationException from either repository lookup is reported as
					// the token being missing. Other exceptions pass straight to the outer catch.
					try
					{
						Token token = null;

						switch (oktaBulkTokenUnassignmentRequest.TokenIdentifierType)
						{
							case TokenIdentifierType.SerialNumber:
								token = await _asyncTokenRepository.SingleAsync(new TokenFilterSpecification(oktaBulkTokenUnassignmentRequest.OrgId,
									tokenAssignmentRequest.SerialNumber, tokenAssignmentRequest.TokenProductId));
								break;
							case TokenIdentifierType.AssetNumber:
								token = await _asyncTokenRepository.SingleAsync(new TokenByOrgIdAndAssetNumberWithProductSpecification(
									oktaBulkTokenUnassignmentRequest.OrgId, tokenAssignmentRequest.AssetNumber));
								// Asset-number lookups accept only OATH OTP tokens. The
								// ArgumentException is not caught by the inner handler, so it
								// reaches the outer catch with its own message.
								if (token.TokenProduct.TokenProductType != TokenProductType.OathOtpToken)
								{
									throw new ArgumentException("Token found is not an OATH token");
								}
								break;
							default:
								throw new ArgumentException("Unknown token identifier type");
						}

						tokenId = token.TokenId;
					}
					catch (InvalidOperationException)
					{
						throw new ApplicationException("Token not found in STS!");
					}

					// The assignment must match the token, the identity source and the Okta user
					// id together. Without its ExternalTokenId, Okta cannot be told which token to
					// unassign.
					var assignment = await _asyncTokenAssignmentRepository.FirstOrDefaultAsync(new TokenAssignmentByIdentitySourceIdAndUserUuidAndTokenIdSpecification(tokenId.Value, identitySource.IdentitySourceId, oktaUser.Id));

					if (assignment == null || string.IsNullOrWhiteSpace(assignment.ExternalTokenId)) throw new ApplicationException("Token Okta identifier not found in STS");

					// The Okta user id is stored on the request so that results coming back from
					// Okta can be paired with it later.
					tokenAssignmentRequest.UUID = oktaUser.Id;

					unassignmentRequests.Add(new Tuple<TokenAssignment, BulkTokenRequest>(assignment, tokenAssignmentRequest));
				}
				catch (Exception ex)
				{
					var failedResult = new BulkTokenActionResult
					{
						Upn = tokenAssignmentRequest.Upn,
						ManufacturerCode = tokenAssignmentRequest.ManufacturerCode,
						ModelCode = tokenAssignmentRequest.ModelCode,
						ProductCode = tokenAssignmentRequest.ProductCode,
						SerialNumber = tokenAssignmentRequest.SerialNumber,
						Error = ex.Message,
						RequestId = tokenAssignmentRequest.RequestId
					};
					finalResult.FailedBulkTokenActionResults.Add(failedResult);
					_logger.LogDebug($"Error: {ex.Message}");
				}
			}

			requestsToProcess = oktaBulkTokenUnassignmentRequest.BulkTokenRequests.Where(x => !finalResult.FailedBulkTokenActionResults.Any(z => z.RequestId == x.RequestId)).ToList();

			var unassignmentResults = new List<Results.OktaTokenUnassignmentResult>();

			// Okta calls are sent as batches of up to 30 concurrent tasks. Each batch is awaited
			// fully before the next one starts.
			var numberOfRequestsPerRun = 30;

			// The batch count rounds up: 65 requests give ceil(65/30) = 3 runs of 30, 30 and 5.
			// Zero requests give zero runs.
			var numberOfRuns = (int)Math.Ceiling((double)unassignmentRequests.Count / numberOfRequestsPerRun);

			for (int i = 0; i < numberOfRuns; i++)
			{
				var tasks = new List<Task<Results.OktaTokenUnassignmentResult>>();

				foreach (var tokenAssignmentRequest in unassignmentRequests.Skip(i * numberOfRequestsPerRun).Take(numberOfRequestsPerRun))
				{
					tasks.Add(_oktaService.UnassignOktaUserToken((OktaIdentitySource)identitySource, tokenAssignmentRequest.Item1.IdentitySourceUserUuid, tokenAssignmentRequest.Item1.ExternalTokenId));
				}

				// Task.WhenAll returns results in the order the tasks were added, but the pairing
				// below matches by user id and does not depend on that order.
				var bulkResults = await Task.WhenAll(tasks);
				unassignmentResults.AddRange(bulkResults);
			}

			// Removal requests are collected here and sent to the SafeID App service in a single
			// call after all Okta results are handled.
			var safeIdServiceBulkRemovalActionRequest = new SafeIdServiceBulkRemovalActionRequest(organisation);

			foreach (var unassignmentResult in unassignmentResults)
			{
				// Each Okta result is paired with its pending request through the UUID stored on
				// the request earlier. Rejecting duplicate UPNs keeps one pending request per
				// user.
				var unassignmentRequest = unassignmentRequests.First(x => x.Item2.UUID == unassignmentResult.OktaUserId);

				try
				{
					if (!unassignmentResult.Error)
					{
						var userUuid = unassignmentRequest.Item1.IdentitySourceUserUuid;
						var tokenId = unassignmentRequest.Item1.TokenId;

						try
						{
							// A failed delete is only logged. The request still counts as
							// unassigned because Okta has already removed the token.
							await _asyncTokenAssignmentRepository.DeleteAsync(unassignmentRequest.Item1);
						}
						catch (Exception ex)
						{
							_logger.LogError(ex, $"Error occured whilst deleting token assignment db record");
						}

						// Without the SafeID option, a successful Okta unassignment is complete at
						// this point.
						if (!oktaBulkTokenUnassignmentRequest.RemoveTokensFromSafeIdAppService) continue;

						// Removal from the SafeID App needs the separate "RAT" permission. Lacking
						// it produces a warning rather than a failure, because the Okta
						// unassignment has already succeeded.
						if (!await PermissionsHelper.CanUserOperateResource(oktaBulkTokenUnassignmentRequest.PermissionsClaimValue, oktaUsersByLogin[unassignmentRequest.Item2.Upn], "RAT"))
						{
							var warningResult = new BulkTokenActionResult
							{
								Upn = unassignmentRequest.Item2.Upn,
								ManufacturerCode = unassignmentRequest.Item2.ManufacturerCode,
								ModelCode = unassignmentRequest.Item2.ModelCode,
								ProductCode = unassignmentRequest.Item2.ProductCode,
								SerialNumber = unassignmentRequest.Item2.SerialNumber,
								Warning = "You are not authorized to remove Tokens from this users SafeID App",
								RequestId = unassignmentRequest.Item2.RequestId
							};
							finalResult.BulkTokenActionResultWarnings.Add(warningResult);

						}
						else
						{
							safeIdServiceBulkRemovalActionRequest.RemovalRequests.Add(new SafeIdServiceBulkRemovalRequest()
							{
								RequestId = unassignmentRequest.Item2.RequestId,
								TokenId = tokenId,
								UserUUID = userUuid
							});
						}
					}
					else
					{
						var failedResult = new BulkTokenActionResult
						{
							Upn = unassignmentRequest.Item2.Upn,
							ManufacturerCode = unassignmentRequest.Item2.ManufacturerCode,
							ModelCode = unassignmentRequest.Item2.ModelCode,
							ProductCode = unassignmentRequest.Item2.ProductCode,
							SerialNumber = unassignmentRequest.Item2.SerialNumber,
							RequestId = unassignmentRequest.Item2.RequestId
						};

						// Okta error code E0000007 is compared ignoring case and becomes a
						// warning. Any other error code fails the request with Okta's error
						// message.
						if (unassignmentResult.ErrorCode.Trim().ToLower() == "e0000007")
						{
							failedResult.Warning = "Token not assigned to user in Okta";
							finalResult.BulkTokenActionResultWarnings.Add(failedResult);
						}
						else
						{
							failedResult.Error = unassignmentResult.ErrorMessage;
							finalResult.FailedBulkTokenActionResults.Add(failedResult);
							_logger.LogDebug($"Error: {unassignmentResult.ErrorMessage}");
						}
					}
				}
				catch (Exception ex)
				{
					// An exception while handling one result is recorded against that request, and
					// the loop moves on to the next result.
					var failedResult = new BulkTokenActionResult
					{
						Upn = unassignmentRequest.Item2.Upn,
						ManufacturerCode = unassignmentRequest.Item2.ManufacturerCode,
						ModelCode = unassignmentRequest.Item2.ModelCode,
						ProductCode = unassignmentRequest.Item2.ProductCode,
						SerialNumber = unassignmentRequest.Item2.SerialNumber,
						Error = "Error occured during token assignment. " + ex.Message,
						RequestId = unassignmentRequest.Item2.RequestId
					};

					finalResult.FailedBulkTokenActionResults.Add(failedResult);
					_logger.LogDebug($"Error: {ex.Message}");
				}

			}

			// The SafeID App call is made whenever the option is set, even if no removal requests
			// were queued.
			if (oktaBulkTokenUnassignmentRequest.RemoveTokensFromSafeIdAppService)
			{
				try
				{
					var bulkSafeIdAppTokenRemovalResults = await _safeIdService.BulkSafeIdAppTokenRemoval(safeIdServiceBulkRemovalActionRequest);

					// Only results with an ErrorMessage are reported. Each one is mapped back to
					// its input request with Single, which throws unless exactly one request has
					// that RequestId.
					var failedRemovalResults = bulkSafeIdAppTokenRemovalResults.Where(x => x.ErrorMessage != null);

					foreach (var bulkSafeIdAppTokenRemovalResult in failedRemovalResults)
					{
						var tokenRequest = oktaBulkTokenUnassignmentRequest.BulkTokenRequests.Single(x => x.RequestId == bulkSafeIdAppTokenRemovalResult.RequestId);

						var warningResult = new BulkTokenActionResult
						{
							Upn = tokenRequest.Upn,
							ManufacturerCode = tokenRequest.ManufacturerCode,
							ModelCode = tokenRequest.ModelCode,
							ProductCode = tokenRequest.ProductCode,
							SerialNumber = tokenRequest.SerialNumber,
							Warning = "Unable to remove token from SafeID App service. " + bulkSafeIdAppTokenRemovalResult.ErrorMessage,
							RequestId = tokenRequest.RequestId
						};
						finalResult.BulkTokenActionResultWarnings.Add(warningResult);
					}
				}
				catch
				{
					// If the bulk call throws, every queued removal gets the same generic warning,
					// because no outcome is known for each request.
					foreach (var removalRequest in safeIdServiceBulkRemovalActionRequest.RemovalRequests)
					{
						var tokenRequest = oktaBulkTokenUnassignmentRequest.BulkTokenRequests.Single(x => x.RequestId == removalRequest.RequestId);

						var warningResult = new BulkTokenActionResult
						{
							Upn = tokenRequest.Upn,
							ManufacturerCode = tokenRequest.ManufacturerCode,
							ModelCode = tokenRequest.ModelCode,
							ProductCode = tokenRequest.ProductCode,
							SerialNumber = tokenRequest.SerialNumber,
							Warning = "Unable to remove token from SafeID App service due to an unexpected error.",
							RequestId = tokenRequest.RequestId
						};
						finalResult.BulkTokenActionResultWarnings.Add(warningResult);
					}
				}
			}

			foreach (var bulkTokenWarningResult in finalResult.BulkTokenActionResultWarnings)
			{
				await _activityLogService.Log(identitySource.OrgId, oktaBulkTokenUnassignmentRequest.NameOfUserMakingRequest, bulkTokenWarningResult.Upn, identitySource.IdentitySourceId, oktaBulkTokenUnassignmentRequest.ServiceType, $"The warning, {bulkTokenWarningResult.Warning}, occured when Token {bulkTokenWarningResult.SerialNumber} was unassigned from user {bulkTokenWarningResult.Upn}.", ErrorType.UnknownErrorType, ActivityType.BulkUnassignment);
			}

			foreach (var bulkTokenFailedResult in finalResult.FailedBulkTokenActionResults)
			{
				await _activityLogService.Log(identitySource.OrgId, oktaBulkTokenUnassignmentRequest.NameOfUserMakingRequest, bulkTokenFailedResult.Upn, identitySource.IdentitySourceId, oktaBulkTokenUnassignmentRequest.ServiceType, $"Token {bulkTokenFailedResult.SerialNumber} was not unassigned from user {bulkTokenFailedResult.Upn}.{bulkTokenFailedResult.Error}", ErrorType.UnknownErrorType, ActivityType.BulkUnassignment);
			}
			// Requests are logged as successful only when they have neither a failure entry nor a
			// warning entry.
			foreach (var tokenToUnassign in oktaBulkTokenUnassignmentRequest.BulkTokenRequests.Where(x => !finalResult.FailedBulkTokenActionResults.Any(f => f.RequestId == x.RequestId) && !finalResult.BulkTokenActionResultWarnings.Any(w => w.RequestId == x.RequestId)))
			{
				await _activityLogService.Log(identitySource.OrgId, oktaBulkTokenUnassignmentRequest.NameOfUserMakingRequest, tokenToUnassign.Upn, identitySource.IdentitySourceId, oktaBulkTokenUnassignmentRequest.ServiceType, "Token " + tokenToUnassign.SerialNumber + " was unassigned from user " + tokenToUnassign.Upn, ErrorType.Success, ActivityType.BulkUnassignment);
			}

			finalResult.NumberOfRequestWarnings = finalResult.BulkTokenActionResultWarnings.Count;
			finalResult.NumberOfFailedRequests = finalResult.FailedBulkTokenActionResults.Count;
			// The success count is the input count minus failures and warnings. For example, 10
			// requests with 3 failures and 2 warnings report 5 successes.
			finalResult.NumberOfSuccessfulRequests = finalResult.NumberOfRequestsProcessed - (finalResult.NumberOfFailedRequests + finalResult.NumberOfRequestWarnings);

			// This event is the only way the finished report reaches the caller.
			OnTaskProgress(this, new ProgressEventArgs { Finished = true, Message = "Bulk Unassignment complete", TaskReport = finalResult });
		}
	}
}
