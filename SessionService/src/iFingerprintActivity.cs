using System;

namespace SessionService
{
    /// <summary>
    /// The fingerprint check of the identity screens: ScanFingerprint waits for one print, which
    /// raises FingerprintScanned when it is enrolled (under Identity, when one is given) and
    /// InvalidFingerprint when not.
    /// </summary>
    public interface iFingerprintActivity : iSessionActivity
    {
        event EventHandler FingerprintScanned;
        event EventHandler InvalidFingerprint;

        string Identity { get; set; }

        void ScanFingerprint();
    }
}
