/*
 * Declares a fingerprint registration activity taking a list of FingerprintData samples plus a zip
 * code; failure reports a string, and success carries no data.
 */
using CreditHandler;
using DeviceService.Devices;
using System;
using System.Collections.Generic;

namespace SessionService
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
