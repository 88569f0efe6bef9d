/*
 * Lookup result keyed by a username that is fixed at construction; the found SalesForceUser and
 * the Error text can be set afterwards.
 */
using ApplicationCore.Entities;

namespace ApplicationCore.Results
{
    public class SalesForceUserLookupResult
    {
        public SalesForceUserLookupResult(string username)
        {
            this.Username = username;
        }

        public string Username { get; }
        public SalesForceUser SalesForceUser { get; set; }
        public string Error { get; set; }
    }
}
