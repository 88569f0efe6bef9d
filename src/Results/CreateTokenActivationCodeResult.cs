/*
 * Holds a success flag and a nullable message for activation code creation.
 */
namespace ApplicationCore.Results
{
    public class CreateTokenActivationCodeResult
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
    }
}
