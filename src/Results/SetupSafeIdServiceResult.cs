/*
 * Result of setting up the service, pairing an error string with the on-premises organisation
 * result.
 */
namespace ApplicationCore.Results
{
    public class SetupSafeIdServiceResult
    {
        /// <summary>
        /// The constructor sets both values, but both stay writable afterwards.
        /// </summary>
        public SetupSafeIdServiceResult(string error, CreateOnPremisesOrganisationResult createOnPremisesOrganisationResult)
        {
            Error = error;
            CreateOnPremisesOrganisationResult = createOnPremisesOrganisationResult;
        }
        
        public string Error { get; set; }
        public CreateOnPremisesOrganisationResult CreateOnPremisesOrganisationResult { get; set; }
    }
}
