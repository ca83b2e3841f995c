/*
 * Outcome of a registration: timed out, succeeded, or failed with error.
 */
namespace SessionService
{
    public enum RegistrationResult
    {
        TIMEOUT,
        SUCCESS,
        ERROR
    }
}
