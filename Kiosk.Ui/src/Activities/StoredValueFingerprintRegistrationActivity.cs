/*
 * Links a fingerprint to a stored value account, or removes the link, by submitting a token
 * transaction through the credit handler and reacting when that transaction's Status changes.
 * SetInfoTransaction must be called first, because both RegisterFingerprint and
 * UnregisterFingerprint read the account from the info transaction. Registration is refused when
 * the fingerprint service already holds a fingerprint for the account, and unregistration is
 * refused when it holds none. When Status becomes SUCCESS or FAILURE, the matching handler
 * detaches itself, updates the local fingerprint store on success, and raises a success or failure
 * event followed by Completed. Complete clears the account, the pending transaction and the
 * enrollment.
 */
using CreditHandler;
using Kiosk.Database;
using DeviceService;
using DeviceService.Devices;
using FingerprintService;
using NLog;
using SessionService;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using static CreditHandler.TransactionDtoExtensions;

namespace Kiosk.Ui.Activities
{
	public class StoredValueFingerprintRegistrationActivity : iStoredValueFingerprintRegistrationActivity
	{
		public event EventHandler<string> FingerprintRegistrationFailure;
		public event EventHandler FingerprintRegistrationSuccess;
		public event EventHandler Completed;

		public bool IsCompleted { get; set; }

		public bool IsFocused { get; set; }

        public bool HasTimer => true;

		#region Activity Specific Logic 

		private static readonly Logger logger = LogManager.GetCurrentClassLogger();
		private const string ACTIVITY_NAME = "StoredValueFingerprintRegistrationActivity";

		/// <summary>
		/// Account data given by SetInfoTransaction. It supplies the AccountId and the
		/// StoredValueInfo used by every transaction this activity builds.
		/// </summary>
		private TransactionDto infoTransaction;
		/// <summary>
		/// The transaction in flight. Each call to RegisterFingerprint or UnregisterFingerprint
		/// replaces it, and both status handlers read this field rather than the event sender.
		/// </summary>
		private TransactionDto transaction;
		private iSessionService sessionService;
		private iDeviceService deviceService;
		private iCreditHandlerService creditHandler;
		private iFingerprintService fingerprintService;
		private List<FingerprintData> enrollment;

		public StoredValueFingerprintRegistrationActivity(
			iSessionService sessionService,
			iDeviceService deviceService,
			iCreditHandlerService creditHandler,
			iFingerprintService fingerprintService)
		{
			this.sessionService = sessionService;
			this.deviceService = deviceService;
			this.creditHandler = creditHandler;
			this.fingerprintService = fingerprintService;

			// Starts completed, and stays so until Focus runs.
			this.IsCompleted = true;
			this.enrollment = new List<FingerprintData>();
		}

		public void Focus()
		{
			IsCompleted = false;
			IsFocused = true;
		}

		public void Unfocus()
		{
			IsFocused = false;
		}

		public void RegisterFingerprint(List<FingerprintData> enrollment, string zipCode)
		{
			sessionService.ActivityDetected(this, "StoredValueFingerprintRegistrationActivity - RegisterFingerprint");

			try
			{
				// If SetInfoTransaction has not been called, this line throws. The catch below
				// only logs the exception, so no event is raised and the caller gets no response.
				if (fingerprintService.GetAccountFingerprint(infoTransaction.StoredValueInfo.AccountId) == null)
				{
					logger.Info("StoredValueFingerprintRegistrationActivity - Attempting to attach fingerprint to accountID# " + infoTransaction.StoredValueInfo.AccountId);
					// Kept until the server approves, because the template is stored locally only
					// after a SUCCESS.
					this.enrollment = enrollment;

					this.transaction = new TransactionDto()
					{
						TransactionType = TransactionType.REGISTER_TOKEN,
						StoredValueInfo = this.infoTransaction.StoredValueInfo
					};

					// Creates the attribute dictionary when it is missing, then sets
					// billingPostalCode, replacing any earlier value with the zip code given here.
					if (this.transaction.StoredValueInfo.Attributes == null)
						this.transaction.StoredValueInfo.Attributes = new Dictionary<string, string>();
					this.transaction.StoredValueInfo.Attributes["billingPostalCode"] = zipCode;

					this.transaction.CopyStoredValue(this.infoTransaction);

					// The handler is attached before submission, so a Status change raised during
					// or after SubmitTransaction still reaches it.
					this.transaction.PropertyChanged += Transaction_Registration_PropertyChanged;
					creditHandler.SubmitTransaction(transaction);
				}
				else
				{
					logger.Error("StoredValueFingerprintRegistrationActivity - Error, Account ID: " + infoTransaction.StoredValueInfo.AccountId + " is already registered.");
					// An already registered account is reported with an empty message, the same as
					// a client failure.
					FingerprintRegistrationFailure?.Invoke(this, string.Empty);
				}
			}
			catch (Exception ex)
			{
				logger.Error(ex, "StoredValueFingerprintRegistrationActivity RegisterFingerprint - An unhandled exception has occurred");
			}
		}

		public void UnregisterFingerprint()
		{
			sessionService.ActivityDetected(this, "StoredValueFingerprintRegistrationActivity - UnregisterFingerprint");

			try
			{
				// The stored fingerprint provides the token that is sent back to the server for
				// removal.
				Fingerprint fingerprintToUnregister = fingerprintService.GetAccountFingerprint(infoTransaction.StoredValueInfo.AccountId);

				if (fingerprintToUnregister != null)
				{
					logger.Info("StoredValueFingerprintRegistrationActivity UnregisterFingerprint - Retrieving fingerprint to Unregister for Account ID#:" + infoTransaction.StoredValueInfo.AccountId);

					this.transaction = new TransactionDto()
					{
						TransactionType = TransactionType.UNREGISTER_TOKEN,
						StoredValueInfo = this.infoTransaction.StoredValueInfo,
						Token = fingerprintToUnregister.TokenData
					};

					this.transaction.PropertyChanged += Transaction_Unregister_PropertyChanged;
					creditHandler.SubmitTransaction(transaction);
				}
				else
				{
					logger.Error("StoredValueFingerprintRegistrationActivity UnregisterFingerprint - No fingerprint to unregister for Account ID#:" + infoTransaction.StoredValueInfo.AccountId);
					FingerprintRegistrationFailure?.Invoke(this, string.Empty);
				}
			}
			catch (Exception ex)
			{
				logger.Error(ex, "StoredValueFingerprintRegistrationActivity UnregisterFingerprint - An unhandled exception has occurred");
			}
		}

		/// <summary>
		/// Only SUCCESS and FAILURE are final; other status values leave the handler attached and wait.
		/// </summary>
		private void Transaction_Registration_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Only a change to the property named "Status" is acted on, and the name must match
			// exactly. Other property changes are ignored.
			if (e.PropertyName == "Status")
			{
				if (this.transaction.Status == CreditHandlerTransactionStatus.SUCCESS)
				{
					this.transaction.PropertyChanged -= Transaction_Registration_PropertyChanged;

					// The local record is built from the account, the enrollment kept earlier and
					// the token now on the transaction.
					Fingerprint enrolledFingerprint = fingerprintService.AddAccountFingerprint(transaction.StoredValueInfo.AccountId, enrollment, transaction.Token);

					if (enrolledFingerprint != null)
                    {
						// When the returned fingerprint belongs to another account, the enrollment
						// matched a fingerprint that is already stored. For example, registering
						// account 42 and getting back a fingerprint for account 17 raises the
						// duplicate message.
						if (enrolledFingerprint.AccountId == transaction.StoredValueInfo.AccountId)
						{
							sessionService.ActivityAlert(nameof(FingerprintRegistrationSuccess), "AccountId: " + transaction.StoredValueInfo.AccountId);
							FingerprintRegistrationSuccess?.Invoke(this, EventArgs.Empty);
						}
						else
                        {
							sessionService.ActivityAlert(nameof(FingerprintRegistrationFailure), "Duplicate FP -  AccountId: " + enrolledFingerprint.AccountId + " attempted to register AccountId: " + transaction.StoredValueInfo.AccountId);
							FingerprintRegistrationFailure?.Invoke(this, "Fingerprint Enrollment Failure\nThis fingerprint has already registered to a different account.\nPlease unregister it from that account before attempting to re-enroll.");
						}
                    }
					else
                    {
						// A null result from the fingerprint service is reported as a general
						// enrollment failure, with a message asking the user to use a single
						// finger.
						sessionService.ActivityAlert(nameof(FingerprintRegistrationFailure), "Enrollment Failure - AccountId: " + transaction.StoredValueInfo.AccountId);
						FingerprintRegistrationFailure?.Invoke(this, "Fingerprint Enrollment Failure\nPlease be sure to use only a single finger for enrollment and try again.");
					}

					// Completed is raised on every SUCCESS branch, after the success or failure
					// event.
					Completed?.Invoke(this, EventArgs.Empty);
				}
				else if (this.transaction.Status == CreditHandlerTransactionStatus.FAILURE)
				{
					// Detaches before raising events, so later Status changes on this transaction
					// are ignored.
					this.transaction.PropertyChanged -= Transaction_Registration_PropertyChanged;
					sessionService.ActivityAlert(nameof(FingerprintRegistrationFailure), "Client failure AccountId: " + transaction.StoredValueInfo.AccountId);

					FingerprintRegistrationFailure?.Invoke(this, string.Empty);
					Completed?.Invoke(this, EventArgs.Empty);
				}
			}
		}

		private void Transaction_Unregister_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "Status")
			{
				if (transaction.Status == CreditHandlerTransactionStatus.SUCCESS)
				{
					this.transaction.PropertyChanged -= Transaction_Unregister_PropertyChanged;
					// The local fingerprint is removed only after the server reports SUCCESS. On
					// FAILURE it stays stored.
					fingerprintService.RemoveAccountFingerprint(infoTransaction.StoredValueInfo.AccountId);
					sessionService.ActivityAlert("FingerprintUnregistrationSuccess", "AccountId: " + transaction.StoredValueInfo.AccountId);
					// Unregistration reuses the registration success and failure events, so
					// listeners must track which operation they started.
					FingerprintRegistrationSuccess?.Invoke(this, EventArgs.Empty);
					Completed?.Invoke(this, EventArgs.Empty);
				}
				else if (transaction.Status == CreditHandlerTransactionStatus.FAILURE)
				{
					this.transaction.PropertyChanged -= Transaction_Unregister_PropertyChanged;
					sessionService.ActivityAlert("FingerprintUnregistrationFailure", "AccountId: " + transaction.StoredValueInfo.AccountId);
					FingerprintRegistrationFailure?.Invoke(this, string.Empty);
					Completed?.Invoke(this, EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// Must be called before RegisterFingerprint or UnregisterFingerprint. Complete clears it
		/// again.
		/// </summary>
		public void SetInfoTransaction(TransactionDto infoTransaction)
		{
			this.infoTransaction = infoTransaction;
		}

		public void Complete()
		{
			IsCompleted = true;
			infoTransaction = null;
			if (transaction != null)
			{
				// Both handlers are detached, because this code does not track which operation is
				// pending. After Complete, a Status change that arrives late raises no event.
				transaction.PropertyChanged -= Transaction_Registration_PropertyChanged;
				transaction.PropertyChanged -= Transaction_Unregister_PropertyChanged;
			}
			transaction = null;
			enrollment = null;
		}

		#endregion
	}
}
