/*
 * Public surface of the device monitor: current state, change events and device commands. In the
 * implementation, door and display events come from the poll loop, while CreditChanged is raised
 * by the poll loop and by the slot sale.
 */
using System;
using DeviceService.Devices;

namespace UCBMonitorService
{
    public interface iUCBMonitorService : iService
    {
        bool DoorOpen { get; }
        decimal Credit { get; }
        string Revision { get; }
        string Display { get; }
        int CurrentSell { get; set; }

        event EventHandler DoorClosed;
        event EventHandler DoorOpened;
        event EventHandler<decimal> CreditChanged;
        event EventHandler<string> DisplayChanged;
        SellResult Sell(int slotNum, decimal price);
        bool Sell(decimal price);
        bool AddCredit(int value);
        bool AdjustCredit(decimal value);
        void Key(string key);
        void Escrow();
    }
}
