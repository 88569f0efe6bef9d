/*
 * Looks up Okta users for bulk token requests in batches of 30, running each batch concurrently
 * and keeping results in request order.
 */
using ApplicationCore.Entities;
using ApplicationCore.Interfaces;
using ApplicationCore.Requests;
using ApplicationCore.Results;
namespace ApplicationCore.Services;
public partial class UserTokenAssignmentService : IUserTokenAssignmentService
{
	private async Task<List<OktaUserLookupResult>> GetUsersFromOkta (OktaIdentitySource oktaIdentitySource, List<BulkTokenRequest> requests)
	{
		List<OktaUserLookupResult> requestResults = [];
		int numberOfRequestsPerRun = 30;
		// 61 requests give 3 runs (30, 30, 1); an empty request list gives an empty result.
		int numberOfRuns = (int)(Math.Ceiling(requests.Count / (double)numberOfRequestsPerRun));
		for (int i = 0; i < numberOfRuns; i++)
		{
			List<Task<OktaUserLookupResult>> tasks = [];
			foreach (BulkTokenRequest request in requests.Skip(i * numberOfRequestsPerRun).Take(numberOfRequestsPerRun))
			{
				tasks.Add(_oktaService.GetOktaUserByLoginBulkVersion(oktaIdentitySource, request));
			}
			// The next batch starts only after this one finishes, and a failed lookup throws here.
			OktaUserLookupResult[] result = await Task.WhenAll(tasks);
			requestResults.AddRange(result);
		}
		return requestResults;
	}
}
