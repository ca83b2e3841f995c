/*
 * Pairs a registration outcome with a message string.
 */
namespace SessionService
{
    public class CardRegistrationResult
    {
        public RegistrationResult RegistrationResult { get; set; }
        public string Message { get; set; }
    }
}
