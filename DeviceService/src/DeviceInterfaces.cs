/*
 * Interfaces for the kiosk's kinds of device. Most extend iDevice, so the device service can hold,
 * start and stop them and find each one by type, while iToggleSwitch, iNfcReader and iEmvReader
 * are standalone abilities a device can add. Input mostly comes back through events such as
 * barcodes, bills, frames, fingerprints and card reads, while queries such as the sensor board's
 * temperatures return their answer directly.
 */
using DeviceService.Helpers;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace DeviceService.Devices
{
    public interface iBarcodeScanner : iDevice
    {
        /// <summary>
        /// Raised for a hardware scan and for a barcode given to ScanBarcode alike, so a subscriber
        /// can't tell them apart by the event.
        /// </summary>
        event EventHandler<string> BarcodeScanned;
        /// <summary>
        /// Raises BarcodeScanned with a barcode typed in by hand.
        /// </summary>
        void ScanBarcode(string barcode);
    }

    public interface iBillValidator : iDevice
    {
        event EventHandler<BillValidatorEventArgs> BillInserted;
        void EnableAcceptance();
        void DisableAcceptance();
    }

    public interface iCamera : iDevice
    {
        event EventHandler<Bitmap> FrameChanged;
    }

    public interface iCastlesTerminal : iDevice
    {
        string SerialNumber { get; set; }
        bool Offline { get; set; }
        int PendingTransactions { get; set; }
        int CellularReception { get; set; }
        string IpAddress { get; set; }
        /// <summary>
        /// The command's answer arrives later through its own CommandComplete event, not through
        /// this call.
        /// </summary>
        void SubmitCommand(iSerialCommand command);
        /// <summary>
        /// Per RunnerCommand, a nonzero Interval makes the runner resend the command periodically,
        /// and a zero Interval only listens for unasked chunks.
        /// </summary>
        void AddRunnerCommand(string name, RunnerCommand command);
        void setCommandDelay(int commandDelayMs);
    }

    public interface iDoorSwitch : iDevice
    {
        event EventHandler DoorOpened;
        event EventHandler DoorClosed;
        bool IsDoorOpen { get; }
    }

    /// <summary>
    /// A door switch that can be told the door state and keeps it for a while.
    /// </summary>
    public interface iToggleSwitch
    {
        /// <summary>
        /// Settable, unlike iDoorSwitch.IsDoorOpen, so the door state can be told to the switch
        /// rather than only sensed.
        /// </summary>
        bool IsDoorOpen { get; set; }
        void ResetTimeout();
    }

    public interface iFingerprintScanner : iDevice
    {
        event EventHandler<FingerprintData> FingerprintScanned;
    }

    public interface iNayaxTerminal : iDevice
    {
        event EventHandler<bool> SaleTransactionCompleted;
        event EventHandler<string> CardRead;
        event EventHandler SessionBegin;
        string GetSerialNumber();
        void SaleSession(decimal amount);
        void InfoSession();
        void CancelSession();
        void OpenSocket();
        void Transmit(byte[] data);
    }

    public interface iSensorBoard : iDevice
    {
        /// <summary>
        /// Temperature by probe number, null for a probe with no reading.
        /// </summary>
        Dictionary<int, decimal?> GetTemperatures(Dictionary<int, decimal?> offsets);
    }

    public interface iNfcReader
    {
        bool IsNFCEnabled();
        void StartNFC();
        void StopNFC();
    }

    public interface iEmvReader
    {
        void StartEmv();
        void StopEmv();
    }
}
