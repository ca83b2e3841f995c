/*
 * Runs one fingerprint check for the screens. Focus marks the activity live and not completed;
 * ScanFingerprint fetches the scanner from the device service and subscribes once; the first print
 * detaches the handler, reports activity to the session, identifies the template through the
 * fingerprint service and raises FingerprintScanned on a match with Identity, or with any enrolled
 * print when Identity is empty, else InvalidFingerprint. Unfocus drops the subscription and
 * Complete clears Identity; each further print needs another ScanFingerprint call.
 */
using DeviceService;
using DeviceService.Devices;
using FingerprintService;
using NLog;
using SessionService;
using System;

namespace Kiosk.Ui.Activities
{
    /// <summary>
    /// The fingerprint check behind the identity and scan screens: each ScanFingerprint takes the
    /// next print from the scanner and identifies it among the enrolled ones.
    /// </summary>
    public class FingerprintActivity : iFingerprintActivity
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private iSessionService sessionService;
        private iDeviceService deviceService;
        private iFingerprintService fingerprintService;
        private iFingerprintScanner fingerprintScanner;

        public event EventHandler FingerprintScanned;
        public event EventHandler InvalidFingerprint;
        public event EventHandler Completed;

        /// <summary>
        /// The identity (PIN) the print must be enrolled under; empty accepts any enrolled print.
        /// </summary>
        public string Identity { get; set; }
        public bool IsCompleted { get; set; }
        public bool IsFocused { get; private set; }
        public bool HasTimer => true;

        public FingerprintActivity(iSessionService sessionService, iDeviceService deviceService, iFingerprintService fingerprintService)
        {
            this.sessionService = sessionService;
            this.deviceService = deviceService;
            this.fingerprintService = fingerprintService;
            // Starts completed; Focus clears the flag for the next check.
            IsCompleted = true;
        }

        public void Focus()
        {
            logger.Info("FingerprintActivity Focus");
            IsFocused = true;
            IsCompleted = false;
        }

        public void Unfocus()
        {
            logger.Info("FingerprintActivity Unfocus - Detaching FP");
            IsFocused = false;
            if (fingerprintScanner != null)
                fingerprintScanner.FingerprintScanned -= FingerprintScanner_FingerprintScanned;
        }

        /// <summary>
        /// Attaches to the scanner once; the handler detaches again at the print.
        /// </summary>
        public void ScanFingerprint()
        {
            fingerprintScanner = deviceService.GetDevice<iFingerprintScanner>();
            // Removing first keeps a repeated call from subscribing twice, which would run the
            // check twice for one print.
            fingerprintScanner.FingerprintScanned -= FingerprintScanner_FingerprintScanned;
            fingerprintScanner.FingerprintScanned += FingerprintScanner_FingerprintScanned;
        }

        private void FingerprintScanner_FingerprintScanned(object sender, FingerprintData fingerprintData)
        {
            // Detached before identifying, so prints that arrive during the check go unhandled
            // until ScanFingerprint is called again.
            fingerprintScanner.FingerprintScanned -= FingerprintScanner_FingerprintScanned;
            sessionService.ActivityDetected(this, GetType().Name + " FingerprintScanned");

            var fingerprint = fingerprintService.IdentifyFingerprint(fingerprintData.Fmd);
            // Null means no enrolled match. Example: Identity "1234" and a print enrolled under
            // "5678" gives InvalidFingerprint, as does a print not enrolled at all.
            if (fingerprint != null && (string.IsNullOrEmpty(Identity) || fingerprint.Identity == Identity))
            {
                logger.Info("FingerprintActivity FingerprintScanned - Fingerprint identified for account ID " + fingerprint.AccountId);
                FingerprintScanned?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                logger.Warn("FingerprintActivity FingerprintScanned - Fingerprint not enrolled" + (string.IsNullOrEmpty(Identity) ? string.Empty : " under the given identity"));
                InvalidFingerprint?.Invoke(this, EventArgs.Empty);
            }
        }

        public void Complete()
        {
            IsCompleted = true;
            // With Identity cleared, the next check accepts any enrolled print unless a new
            // Identity is set.
            Identity = null;
        }
    }
}
