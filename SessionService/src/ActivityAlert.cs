/*
 * Subject and body text carried by the session service's activity alert event.
 */
namespace SessionService
{
    public class ActivityAlert
    {
        public string Subject { get; set; }
        public string Body { get; set; }
    }
}
