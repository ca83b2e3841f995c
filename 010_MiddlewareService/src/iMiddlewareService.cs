using System;

namespace MiddlewareService
{
    /// <summary>
    /// The part of MiddlewareService its callers use: the App starts and stops it and handles the
    /// reboot requests; the view models follow product and advertisement updates and show the
    /// weather.
    /// </summary>
    public interface iMiddlewareService
    {
        event EventHandler ProductUpdate;
        event EventHandler AdvertisementUpdate;
        event EventHandler Reboot;
        event EventHandler SoftReboot;

        WeatherDTO Weather { get; }

        void Start();
        void Stop();
    }
}
