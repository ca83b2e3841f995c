using System;

namespace MiddlewareService
{
    /// <summary>
    /// The part of MiddlewareService its callers use: the App starts and stops it and handles the
    /// reboot requests; the view models follow product and advertisement updates and show the
    /// weather; the operator menu stamps a cash collection and shows the last sync times.
    /// </summary>
    public interface iMiddlewareService
    {
        event EventHandler ProductUpdate;
        event EventHandler AdvertisementUpdate;
        event EventHandler Reboot;
        event EventHandler SoftReboot;

        WeatherDTO Weather { get; }
        DateTime LastHeartbeat { get; }
        DateTime LastProductUpdate { get; }
        DateTime LastSalePosted { get; }
        DateTime LastCollectionPosted { get; }

        void Start();
        void Stop();
        void PostCollection();
    }
}
