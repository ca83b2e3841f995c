/*
 * A bill validator with no hardware. OnBillInserted raises BillInserted with the given document
 * type and denomination (defaults "Bill" and 1), and the acceptance calls do nothing.
 */
using Kiosk.Configuration;
using System;

namespace DeviceService.Devices
{
    public class MockBillValidator : DeviceAbstract, iBillValidator
    {
        public event EventHandler<BillValidatorEventArgs> BillInserted;

        public void OnBillInserted(string docType = "Bill", int denomination = 1)
        {
            this.BillInserted?.Invoke(this, new BillValidatorEventArgs() { DocumentType = docType, Denomination = denomination });
        }

        public void DisableAcceptance()
        {
           
        }

        public void EnableAcceptance()
        {
            
        }
    }
}
