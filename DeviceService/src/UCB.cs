using Kiosk.Configuration;
using System;

namespace DeviceService.Devices
{
    public interface iUCB : iDevice
    {
        /// <summary>
        /// The board's answer: a RevisionResult, StatusResult or SellResult for those commands,
        /// or null when there is none.
        /// </summary>
        UCBResponse SubmitCommand(UCBCommand command);
    }

    public static class UCB
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// No setting names a board, so the VE board is used when it is there and MockUCB
        /// otherwise, without an alert.
        /// </summary>
        public static iUCB Factory(KioskConfiguration kioskConfiguration, iDeviceService deviceService)
        {
            iUCB ucb = null;

            try
            {
                ucb = new VEUCB();
            }
            catch (Exception ex)
            {
                ucb = new MockUCB();
                logger.Info($"UCB - {ex.Message}, using MockUCB");
            }

            return ucb;
        }
    }

    /// <summary>
    /// Board for cash mode: it answers no command, and UCBMonitorService keeps the credit itself.
    /// </summary>
    public class MockUCB : DeviceAbstract, iUCB
    {
        public UCBResponse SubmitCommand(UCBCommand command)
        {
            return null;
        }
    }

    /// <summary>
    /// The VE UCB board. Its hardware and protocol can't be had here, so this is the plainest
    /// board that finds no device: the constructor throws, and UCB.Factory gives MockUCB.
    /// </summary>
    public class VEUCB : DeviceAbstract, iUCB
    {
        public VEUCB()
        {
            throw new Exception("No VE UCB board detected");
        }

        public UCBResponse SubmitCommand(UCBCommand command)
        {
            throw new InvalidOperationException("No VE UCB board detected");
        }
    }

    public abstract class UCBCommand
    {
    }

    public class Revision : UCBCommand
    {
    }

    public class Status : UCBCommand
    {
    }

    public class Escrow : UCBCommand
    {
    }

    public class Key : UCBCommand
    {
        public Key(string keys)
        {
            Keys = keys;
        }

        public string Keys { get; }
    }

    public class Sell : UCBCommand
    {
        public Sell(string slot, string price)
        {
            Slot = slot;
            Price = price;
        }

        public string Slot { get; }
        public string Price { get; }
    }

    public class UCBResponse
    {
        public string Response { get; set; }
    }

    public class RevisionResult : UCBResponse
    {
        public string FirmwareRelease { get; set; }
        public string MachineId { get; set; }
    }

    public class StatusResult : UCBResponse
    {
        public bool DoorOpen { get; set; }
        public decimal Credit { get; set; }
    }

    public class SellResult : UCBResponse
    {
        public decimal Credit { get; set; }
    }
}
