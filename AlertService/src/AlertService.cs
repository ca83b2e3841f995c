/*
 * Turns events raised by the session, temperature monitor, device and credit handler services into
 * equipment alert messages, each one created through MessageExtension.CreateNew with the
 * EQUIPMENTALERT type. The constructor only stores the four services. Start attaches one private
 * handler to each watched event, and Stop detaches the same handlers, so no alert flows before
 * Start or after Stop. Handlers that receive a plain string use a fixed subject and pass that
 * string as the body. Device and session activity alerts instead copy both subject and body from
 * their event args.
 */
using System;
using System.Threading;

using NLog;
using Kiosk.Database;
using SessionService;
using TemperatureMonitorService;
using DeviceService;
using CreditHandler;

namespace AlertService
{
    /// <summary>
    /// Lets callers raise an alert by hand and control when the event subscriptions are live.
    /// </summary>
    public interface iAlertService
    {
        void CreateNewAlert(string subject, string body = null);
        void Start();
        void Stop();
    }

    public class AlertService : iAlertService
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private const string SERVICE_NAME = "Alert Service";

        private DeviceService.iDeviceService deviceService;
        private TemperatureMonitorService.iTemperatureMonitorService tempMonService;
        private SessionService.iSessionService sessionService;
        private CreditHandler.iCreditHandlerService creditHandlerService;

        private CancellationTokenSource cts = new CancellationTokenSource();

        /// <summary>
        /// Alert Service constructor. Assign device service, temperature monitor, session service, and credit handler.
        /// </summary>
        public AlertService(DeviceService.iDeviceService deviceService,
                            TemperatureMonitorService.iTemperatureMonitorService tempMonService,
                            SessionService.iSessionService sessionService,
                            CreditHandler.iCreditHandlerService creditHandlerService)
        {
            // The services are stored as given without checks; a null service only shows up when
            // Start or Stop first touches one of its events and throws.
            this.deviceService = deviceService;
            this.tempMonService = tempMonService;
            this.sessionService = sessionService;
            this.creditHandlerService = creditHandlerService;
        }

        /// <summary>
        /// Creates new alert.
        /// </summary>
        /// <param name="subject">Alert subject.</param>
        /// <param name="body">Alert body.</param>
        public void CreateNewAlert(string subject, string body = null)
        {
            // Manual alerts pass string.Empty as the second argument, while every event handler
            // below passes null. A body left out by the caller reaches CreateNew as null.
            MessageExtension.CreateNew(MessageTypes.EQUIPMENTALERT, string.Empty, subject, body);
        }

        #region Public Service Methods

        /// <summary>
        /// Nothing guards against repeated calls: calling Start twice without Stop attaches every
        /// handler twice, and each event then yields two identical alerts.
        /// </summary>
        public void Start()
        {
            // 1. Subscribe to SessionService event messages
            sessionService.SessionTimeout += SessionService_SessionTimeout;
            sessionService.SessionActivityAlert += SessionService_SessionActivityAlert;

            // 2. Subscribe to TemperatureMonitor event messages
            tempMonService.TemperatureLockoutTriggered += TempMonService_TemperatureLockoutTriggered;
            tempMonService.TemperatureThresholdExceeded += TempMonService_TemperatureThresholdExceeded;

            // 3. Subscribe to Device Service event messages
            deviceService.DeviceServiceAlert += DeviceService_DeviceAlert;

            // 4. Subscribe to Credit Handler events
            creditHandlerService.ClientFailure += CreditHandlerService_ClientFailure;
            creditHandlerService.TransactionFailure += CreditHandlerService_TransactionFailure;
            creditHandlerService.TransactionReversed += CreditHandlerService_TransactionReversed;
            creditHandlerService.PendingOfflineTransactions += CreditHandlerService_PendingOfflineTransactions;
            creditHandlerService.AuthorizationFailure += CreditHandlerService_AuthorizationFailure;
        }

        /// <summary>
        /// Each -= here mirrors a += in Start with the same method group. A handler added in Start
        /// but not removed here would keep creating alerts after Stop.
        /// </summary>
        public void Stop()
        {
            // 1. Unsubscribe from SessionService event messages
            sessionService.SessionTimeout -= SessionService_SessionTimeout;
            sessionService.SessionActivityAlert -= SessionService_SessionActivityAlert;

            // 2. Unsubscribe from TemperatureMonitor event messages
            tempMonService.TemperatureLockoutTriggered -= TempMonService_TemperatureLockoutTriggered;
            tempMonService.TemperatureThresholdExceeded -= TempMonService_TemperatureThresholdExceeded;

            // 3. Unsubscribe from Device Service event messages
            deviceService.DeviceServiceAlert -= DeviceService_DeviceAlert;

            // 4. Unsubscribe from Credit Handler events
            creditHandlerService.ClientFailure -= CreditHandlerService_ClientFailure;
            creditHandlerService.TransactionFailure -= CreditHandlerService_TransactionFailure;
            creditHandlerService.TransactionReversed -= CreditHandlerService_TransactionReversed;
            creditHandlerService.PendingOfflineTransactions -= CreditHandlerService_PendingOfflineTransactions;
            creditHandlerService.AuthorizationFailure -= CreditHandlerService_AuthorizationFailure;
        }

        #endregion


        #region Device Service event handlers

        // Device Alert event handler
        private void DeviceService_DeviceAlert(object sender, DeviceAlertArgs e)
        {
            // Subject and body come straight from the device's alert args, so the device service
            // decides the wording.
            MessageExtension.CreateNew(MessageTypes.EQUIPMENTALERT, null, e.Subject, e.Body);
        }

        // Pending Offline Transactions event handler
        private void CreditHandlerService_PendingOfflineTransactions(object sender, string e)
        {
            // The event's string becomes the body under the fixed subject
            // "PendingOfflineTransactions".
            MessageExtension.CreateNew(MessageTypes.EQUIPMENTALERT, null, "PendingOfflineTransactions", e);
        }

        #endregion


        #region Credit Handler event handlers

        // Client Failure event handler
        private void CreditHandlerService_ClientFailure(object sender, string e)
        {
            // The subject here is "DeviceAlert", not a label built from the event name as in the
            // other credit handler handlers, so these alerts share that subject text.
            MessageExtension.CreateNew(MessageTypes.EQUIPMENTALERT, null, "DeviceAlert", e);
        }

        // Transaction Failure event handler
        private void CreditHandlerService_TransactionFailure(object sender, string e)
        {
            // A failed transaction is reported under "TransactionFailure", with the credit
            // handler's text as body.
            MessageExtension.CreateNew(MessageTypes.EQUIPMENTALERT, null, "TransactionFailure", e);
        }

        // Transaction Reversed event handler
        private void CreditHandlerService_TransactionReversed(object sender, string e)
        {
            // A reversal is reported under "TransactionReversed", with the credit handler's text
            // as body.
            MessageExtension.CreateNew(MessageTypes.EQUIPMENTALERT, null, "TransactionReversed", e);
        }

        // Authorization Failure event handler
        private void CreditHandlerService_AuthorizationFailure(object sender, string e)
        {
            // An authorization failure is reported under "AuthorizationFailure", with the credit
            // handler's text as body.
            MessageExtension.CreateNew(MessageTypes.EQUIPMENTALERT, null, "AuthorizationFailure", e);
        }

        #endregion


        #region Temperature Monitor Service event handlers

        // Temperature Threshold Exceeded event handler
        private void TempMonService_TemperatureThresholdExceeded(object sender, string e)
        {
            // Crossing the threshold and a lockout get separate subjects, "TemperatureThreshold"
            // and "TemperatureLockout", so the two can be told apart in the messages.
            MessageExtension.CreateNew(MessageTypes.EQUIPMENTALERT, null, "TemperatureThreshold", e);
        }

        // Temperature Lockout event handler
        private void TempMonService_TemperatureLockoutTriggered(object sender, string e)
        {
            MessageExtension.CreateNew(MessageTypes.EQUIPMENTALERT, null, "TemperatureLockout", e);
        }

        #endregion


        #region Session Service event handlers

        // Session Activity Alert event handler
        private void SessionService_SessionActivityAlert(object sender, ActivityAlert e)
        {
            // Like device alerts, session activity alerts take their subject and body from the
            // args rather than a fixed label.
            MessageExtension.CreateNew(MessageTypes.EQUIPMENTALERT, null, e.Subject, e.Body);
        }

        // Session Timeout event handler
        private void SessionService_SessionTimeout(object sender, EventArgs e)
        {
            // The timeout event carries only EventArgs, so there is no detail to report and the
            // body is an empty string rather than null.
            MessageExtension.CreateNew(MessageTypes.EQUIPMENTALERT, null, "SessionTimeout", "");
        }

        #endregion
    }
}
