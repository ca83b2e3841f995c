/*
 * Contract implemented by the fingerprint registration activity. SetInfoTransaction must come
 * before registering or unregistering, and both operations report through the same success and
 * failure events.
 */
using CreditHandler;
using DeviceService.Devices;
using SessionService;
using System;
using System.Collections.Generic;

namespace Kiosk.Ui.Activities
{
    public interface iStoredValueFingerprintRegistrationActivity : iSessionActivity
    {
        event EventHandler<string> FingerprintRegistrationFailure;
        event EventHandler FingerprintRegistrationSuccess;

        void SetInfoTransaction(TransactionDto infoTransaction);
        void RegisterFingerprint(List<FingerprintData> enrollment, string zipCode);
        void UnregisterFingerprint();
    }
}
