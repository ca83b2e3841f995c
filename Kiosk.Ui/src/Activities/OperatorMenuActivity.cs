/*
 * Acts as the operator menu's session activity without any device handling: Focus and Unfocus only
 * switch the focus and completed flags and log each change.
 */
using DeviceService;
using DeviceService.Devices;
using NLog;
using SessionService;
using System;

namespace Kiosk.Ui.Activities
{
    public class OperatorMenuActivity : iOperatorMenuActivity, SessionService.iSessionActivity
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private SessionService.iSessionService sessionService;
        private iDeviceService deviceService;
        private CreditHandler.iCreditHandlerService creditHandler;
        private iBarcodeScanner barcodeScanner;
        private iCardReader magneticStripeReader;

        public event EventHandler<string> ActivityDetected;
        public event EventHandler Completed;
        public bool IsCompleted { get; set; }
        public bool IsFocused { get; private set; }
        public bool HasTimer { get { return false; } }

        /// <summary>
        /// Takes no services, unlike the other activities, and starts out completed.
        /// </summary>
        public OperatorMenuActivity()
        {
            IsCompleted = true;
        }

        public void Focus()
        {
            logger.Info("OperatorMenuActivity Focus");
            IsFocused = true;
            // Clearing the flag on Focus marks the menu as in progress; Unfocus or Complete sets
            // it back.
            IsCompleted = false;
        }

        public void Unfocus()
        {
            logger.Info("OperatorMenuActivity Unfocus");            
            IsFocused = false;
            IsCompleted = true;
        }

        public void Complete()
        {
            IsCompleted = true;
        }
    }
}
