namespace ApplicationCore.Results
{
    /// <summary>
    /// Message may carry the new PIN on success.
    /// </summary>
    public class ResetTokenPinResult
    {
        public bool Success { get; set; }
        public string? Message { get; set; } // Will default to Yubikey default users PIN code
    }
}
