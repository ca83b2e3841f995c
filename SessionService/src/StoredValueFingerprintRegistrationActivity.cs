/*
 * Links or unlinks a fingerprint enrollment and a stored value account. Account info comes through
 * SetInfoTransaction. RegisterFingerprint checks the fingerprint service for an existing print on
 * that account and, if there is none, submits an ADD_NEW_USER transaction carrying the postal
 * code. UnregisterFingerprint submits a REMOVE_USER transaction with the stored token. A Status
 * watcher for each operation updates the fingerprint store on COMPLETED, raises success or failure
 * with an activity alert, and raises Completed. Focus and Unfocus only set flags, since input
 * arrives through these method calls.
 */
using CreditHandler;
using DeviceService.Devices;
using FingerprintService;
using Kiosk.Database;
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace SessionService
{
    public class StoredValueFingerprintRegistrationActivity : iStoredValueFingerprintRegistrationActivity
    {
        private const string ACTIVITY_NAME = "StoredValueFingerprintRegistrationActivity";
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        TransactionDto infoTransaction;
        TransactionDto transaction;
        private iSessionService sessionService;
        private DeviceService.iDeviceService deviceService;
        private iCreditHandlerService creditHandler;
        private iFingerprintService fingerprintService;
        /// <summary>
        /// Enrollment samples held from RegisterFingerprint until its transaction completes, when
        /// they are passed to AddAccountFingerprint; Complete sets this to null.
        /// </summary>
        List<FingerprintData> enrollment;

        public event EventHandler<string> FingerprintRegistrationFailure;
        public event EventHandler FingerprintRegistrationSuccess;
        public event EventHandler Completed;

        public bool IsCompleted { get; set; }
        public bool IsFocused { get; set; }

        public bool HasTimer
        {
            get { return true; }
        }

        public StoredValueFingerprintRegistrationActivity(iSessionService sessionService, DeviceService.iDeviceService deviceService, iCreditHandlerService creditHandler, iFingerprintService fingerprintService)
		{
            this.sessionService = sessionService;
            this.deviceService = deviceService;
            this.creditHandler = creditHandler;
            this.fingerprintService = fingerprintService;
            // Starts completed; Focus clears this so the session service can choose this activity
            // as the next focus.
            this.IsCompleted = true;
            this.enrollment = new List<FingerprintData>();
        }

        public void Focus()
        {
            this.IsCompleted = false;
            this.IsFocused = true;
        }

        public void Unfocus()
        {
            this.IsFocused = false;
        }

        public void RegisterFingerprint(List<FingerprintData> enrollment, string zipCode)
        {
            sessionService.ActivityDetected(this, "StoredValueFingerprintRegistrationActivity - RegisterFingerprint");

            // Any exception, including one from an unset infoTransaction, is logged and swallowed,
            // and then the caller gets neither a failure event nor Completed.
            try
            {
                Kiosk.Database.Fingerprint finger = fingerprintService.GetAccountFingerprint(infoTransaction.StoredValueInfo.AccountId);
                // A null result means the account has no fingerprint yet; an existing one rejects
                // the request with an empty failure message.
                if (finger == null)
                {
                    logger.Info("StoredValueFingerprintRegistrationActivity - Attempting to attach fingerprint to accountID# " + infoTransaction.StoredValueInfo.AccountId);
                    // Stored only on this path, because the completion handler needs these samples
                    // to save the enrollment.
                    this.enrollment = enrollment;
                    this.transaction = new TransactionDto
                    {
                        TransactionType = TransactionType.ADD_NEW_USER,
                        StoredValueInfo = infoTransaction.StoredValueInfo
                    };

                    this.transaction.StoredValueInfo.Attributes["billingPostalCode"] = zipCode;
                    this.transaction.CopyStoredValue(infoTransaction);
                    // Subscribed before submitting, so a Status change raised during
                    // SubmitTransaction is seen.
                    this.transaction.PropertyChanged += Transaction_Registration_PropertyChanged;
                    creditHandler.SubmitTransaction(this.transaction);
                }
                else
                {
                    logger.Error("StoredValueFingerprintRegistrationActivity - Error, Account ID: "+infoTransaction.StoredValueInfo.AccountId+" is already registered.");
                    // Completed is not raised here, so the activity stays focused and incomplete.
                    FingerprintRegistrationFailure?.Invoke(this, string.Empty);
                }
            }
            catch(Exception exeception)
            {
                logger.Error(exeception, "StoredValueFingerprintRegistrationActivity RegisterFingerprint - An unhandled exception has occurred");
            }
        }

        public void UnregisterFingerprint()
        {
            sessionService.ActivityDetected(this, "StoredValueFingerprintRegistrationActivity - UnregisterFingerprint");

            try
            {
                Kiosk.Database.Fingerprint finger = fingerprintService.GetAccountFingerprint(infoTransaction.StoredValueInfo.AccountId);
                if (finger != null)
                {
                    logger.Info("StoredValueFingerprintRegistrationActivity UnregisterFingerprint - Retrieving fingerprint to Unregister for Account ID#:"+infoTransaction.StoredValueInfo.AccountId);
                    transaction = new TransactionDto
                    {
                        TransactionType = TransactionType.REMOVE_USER,
                        StoredValueInfo = infoTransaction.StoredValueInfo,
                        Token = finger.TokenData
                    };

                    this.transaction.PropertyChanged += Transaction_Unregister_PropertyChanged;
                    creditHandler.SubmitTransaction(this.transaction);
               }
                else
                {
                    logger.Error("StoredValueFingerprintRegistrationActivity UnregisterFingerprint - No fingerprint to unregister for Account ID#:"+infoTransaction.StoredValueInfo.AccountId);
                    // As with registration, a missing fingerprint gives an empty failure message
                    // and no Completed.
                    FingerprintRegistrationFailure?.Invoke(this, string.Empty);
                }
            }catch (Exception exeception)
            {
                logger.Error(exeception, "StoredValueFingerprintRegistrationActivity UnregisterFingerprint - An unhandled exception has occurred");
            }
        }

        private void Transaction_Registration_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Statuses other than COMPLETED and ERROR leave the handler attached to wait for the
            // next change.
            if (e.PropertyName == "Status")
            {
                if (transaction.Status == CreditHandlerTransactionStatus.COMPLETED)
                {
                    // Detached first, so a further Status change cannot save the enrollment a
                    // second time.
                    transaction.PropertyChanged -= Transaction_Registration_PropertyChanged;
                    // The returned record decides the outcome: owned by this account means
                    // success, owned by another account means the print is already registered
                    // elsewhere, and null means enrollment failed.
                    var finger = fingerprintService.AddAccountFingerprint(transaction.StoredValueInfo.AccountId, enrollment, transaction.Token);
                    if (finger != null && finger.AccountId == transaction.StoredValueInfo.AccountId)
                    {
                        sessionService.ActivityAlert("FingerprintRegistrationSuccess", "AccountId: " + transaction.StoredValueInfo.AccountId);
                        FingerprintRegistrationSuccess?.Invoke(this, EventArgs.Empty);
                    }
                    else if (finger != null)
                    {
                        sessionService.ActivityAlert("FingerprintRegistrationFailure", "Duplicate FP -  AccountId: " + finger.AccountId + " attempted to register AccountId: " + transaction.StoredValueInfo.AccountId);
                        FingerprintRegistrationFailure?.Invoke(this, "Fingerprint Enrollment Failure\nThis fingerprint has already registered to a different account.\nPlease unregister it from that account before attempting to re-enroll.");
                    }
                    else
                    {
                        sessionService.ActivityAlert("FingerprintRegistrationFailure", "Enrollment Failure - AccountId: " + transaction.StoredValueInfo.AccountId);
                        FingerprintRegistrationFailure?.Invoke(this, "Fingerprint Enrollment Failure\nPlease be sure to use only a single finger for enrollment and try again.");
                    }
                    // Completed follows every COMPLETED outcome, whether or not the enrollment was
                    // saved.
                    this.Completed?.Invoke(this, EventArgs.Empty);
                }
                else if (transaction.Status == CreditHandlerTransactionStatus.ERROR)
                {
                    transaction.PropertyChanged -= Transaction_Registration_PropertyChanged;
                    sessionService.ActivityAlert("FingerprintRegistrationFailure", "Client failure AccountId: " + transaction.StoredValueInfo.AccountId);
                    FingerprintRegistrationFailure?.Invoke(this, string.Empty);
                    this.Completed?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        private void Transaction_Unregister_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Status")
            {
                if (transaction.Status == CreditHandlerTransactionStatus.COMPLETED)
                {
                    transaction.PropertyChanged -= Transaction_Unregister_PropertyChanged;
                    // Removal uses the account from infoTransaction, so that must still be set
                    // when the transaction completes.
                    fingerprintService.RemoveAccountFingerprint(infoTransaction.StoredValueInfo.AccountId);
                    sessionService.ActivityAlert("FingerprintUnregistrationSuccess", "AccountId: " + transaction.StoredValueInfo.AccountId);
                    // The same success and failure events serve both registration and
                    // unregistration; subscribers can tell them apart only by which call they
                    // made.
                    FingerprintRegistrationSuccess?.Invoke(this, EventArgs.Empty);
                    this.Completed?.Invoke(this, EventArgs.Empty);
                }
                else if (transaction.Status == CreditHandlerTransactionStatus.ERROR)
                {
                    transaction.PropertyChanged -= Transaction_Unregister_PropertyChanged;
                    sessionService.ActivityAlert("FingerprintUnregistrationFailure", "AccountId: " + transaction.StoredValueInfo.AccountId);
                    FingerprintRegistrationFailure?.Invoke(this, string.Empty);
                    this.Completed?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public void SetInfoTransaction(TransactionDto infoTransaction)
        {
            this.infoTransaction = infoTransaction;
        }

        public void Complete()
        {
            // After this, SetInfoTransaction must be called again before the next Register or
            // Unregister; otherwise the lookup throws and is swallowed.
            this.IsCompleted = true;
            this.infoTransaction = null;
            this.transaction = null;
            this.enrollment = null;
        }
    }
}
