/*
 * Collects the error and success messages from a password complexity test.
 */
using System.Collections.Generic;

namespace ApplicationCore.Results
{
    public class UserPasswordComplexityTestResult
    {
        public UserPasswordComplexityTestResult()
        {
            ErrorMessages = new List<string>();
            SucessMessages = new List<string>();
        }

        /// <summary>
        /// Computed each time, not stored: two error messages give false, none gives true, whatever
        /// SucessMessages holds.
        /// </summary>
        public bool MeetsComplexityRequirement => ErrorMessages.Count == 0;
        public List<string> ErrorMessages { get; }
        public List<string> SucessMessages { get; }
    }
}
