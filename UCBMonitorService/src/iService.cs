/*
 * Start and Stop lifecycle contract for long-running services.
 */
namespace UCBMonitorService
{
    public interface iService
    {
        void Start();
        void Stop();
    }
}
