/*
 * Carries a stacked bill's document type and whole-number denomination to BillInserted handlers.
 */
using Kiosk.Configuration;
using System;

namespace DeviceService.Devices
{
    public class BillValidatorEventArgs : EventArgs
    {
        public string DocumentType { get; set; }
        public int Denomination { get; set; }
    }
}
