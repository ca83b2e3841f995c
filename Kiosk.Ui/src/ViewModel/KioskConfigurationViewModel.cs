/*
 * Exposes one kiosk configuration object to a WPF settings screen as bindable properties, edits
 * that object in place, and writes it back on request. Value setters compare against the stored
 * field, write through, set a matching Specified flag for most non-string values, and raise
 * PropertyChanged. Hardware and credit-client setters then rerun UpdateVisibility, and the
 * credit-client setter runs UpdateMSR before it, to recompute the Visibility flags that show or
 * hide dependent fields. Enum choices come with list properties built from Enum.GetValues to fill
 * combo boxes. The constructor computes the flags and wraps five temperature monitors, adding any
 * that are absent to the configuration. Save and Compare each load a fresh copy from the database
 * and compare the edited object against it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Kiosk.Configuration;

namespace Kiosk.Ui.ViewModel
{
    /// <summary>
    /// View model over one KioskConfiguration for the settings screen. Most properties read and
    /// write straight through to that object, and the rest are Visibility flags derived from the
    /// hardware choices. Nothing reaches the database until Save is called.
    /// </summary>
    public class KioskConfigurationViewModel : GalaSoft.MvvmLight.ObservableObject
    {

        /// <summary>
        /// The instance passed to the constructor is edited in place. The caller's object shows
        /// every change immediately, whether or not Save is later called.
        /// </summary>
        private readonly Kiosk.Configuration.KioskConfiguration config;
        /// <summary>
        /// No visibility flag reads Theme, so the UpdateVisibility call in this setter only
        /// re-raises notifications for all ten flags, with unchanged values.
        /// </summary>
        public Kiosk.Configuration.themeTypes Theme
        {
            get
            {
                // Reads the live field on every get. If code elsewhere changes config.Theme, the
                // screen shows it only after a PropertyChanged for Theme makes the binding read
                // again.
                return config.Theme;
            }
            // The pattern used by every value-typed setter: ignore an assignment equal to the
            // stored value, store it, mark its Specified flag true, then notify. The guard means
            // re-selecting the current value raises no PropertyChanged and no UpdateVisibility
            // pass.
            set
            {
                // Enum comparison is on the underlying value, so two member names that share one
                // value count as equal and the assignment is ignored.
                if (value != config.Theme)
                {
                    config.Theme = value;
                    // No code in this class ever sets a Specified flag back to false. Once a value
                    // has been edited, its flag stays true for the life of the object.
                    config.ThemeSpecified = true;
                    // Notifies before UpdateVisibility runs, so listeners see the new Theme before
                    // any flag notifications that follow.
                    RaisePropertyChanged("Theme");
                    UpdateVisibility();
                }
            }
        }

        /// <summary>
        /// Lists every declared member, None included, in ascending order of underlying value. A
        /// new sequence is built on each read, so bindings see enum changes without any other edit.
        /// </summary>
        public IEnumerable<Kiosk.Configuration.themeTypes> Themes
        {
            get
            {
                // Enum.GetValues returns an untyped Array. Cast turns it into a typed sequence
                // that is evaluated lazily, so each enumeration by a binding walks the array
                // again.
                return Enum.GetValues(typeof(Kiosk.Configuration.themeTypes)).Cast<Kiosk.Configuration.themeTypes>();
            }
        }

        /// <summary>
        /// Drives BarcodeScannerNoneVisibility only. None gives Hidden and every other scanner
        /// gives Visible, so the related controls keep their space in the layout either way.
        /// </summary>
        public Kiosk.Configuration.barcodeScannerTypes BarcodeScanner
        {
            get
            {
                return config.BarcodeScanner;
            }
            set
            {
                if (value != config.BarcodeScanner)
                {
                    config.BarcodeScanner = value;
                    config.BarcodeScannerSpecified = true;
                    RaisePropertyChanged("BarcodeScanner");
                    UpdateVisibility();
                }
            }
        }

        public IEnumerable<Kiosk.Configuration.barcodeScannerTypes> BarcodeScanners
        {
            get
            {
                // None is one of the listed values, so picking it in the combo box is how the
                // barcode scanner flag becomes Hidden.
                return Enum.GetValues(typeof(Kiosk.Configuration.barcodeScannerTypes)).Cast<Kiosk.Configuration.barcodeScannerTypes>();
            }
        }

        /// <summary>
        /// Visibility setters have no equality guard and always notify. UpdateVisibility assigns
        /// all of them on every pass, so each pass raises a notification for each flag even when
        /// nothing changed.
        /// </summary>
        private Visibility _barcodeScannerNoneVisibility;
        /// <summary>
        /// Hidden only while BarcodeScanner is None and Visible for every other scanner, as
        /// computed in UpdateVisibility.
        /// </summary>
        public Visibility BarcodeScannerNoneVisibility
        {
            get
            {
                return _barcodeScannerNoneVisibility;
            }
            set
            {
                // The field is stored before the notification, so a handler that reads the
                // property during PropertyChanged sees the new value.
                _barcodeScannerNoneVisibility = value;
                RaisePropertyChanged("BarcodeScannerNoneVisibility");
            }
        }

        /// <summary>
        /// No code here clears this when BarcodeScanner becomes None. It keeps its value whether or
        /// not a scanner is chosen.
        /// </summary>
        public bool BarcodeScannerPlaySound
        {
            get
            {
                return config.BarcodeScannerPlaySound;
            }
            set
            {
                if (value != config.BarcodeScannerPlaySound)
                {
                    config.BarcodeScannerPlaySound = value;
                    config.BarcodeScannerPlaySoundSpecified = true;
                    RaisePropertyChanged("BarcodeScannerPlaySound");
                }
            }
        }

        /// <summary>
        /// BillValidatorPortVisibility depends on this choice, so the setter must keep calling
        /// UpdateVisibility. Choosing None collapses the port field.
        /// </summary>
        public Kiosk.Configuration.billValidatorTypes BillValidatorReader
        {
            get
            {
                // The get and set both go through config directly. No copy is held, so this always
                // reflects the current field.
                return config.BillValidatorReader;
            }
            set
            {
                if (value != config.BillValidatorReader)
                {
                    config.BillValidatorReader = value;
                    config.BillValidatorReaderSpecified = true;
                    RaisePropertyChanged("BillValidatorReader");
                    // Runs after the notification so BillValidatorPortVisibility is recomputed
                    // from the value just stored. For example, choosing None gives Collapsed and
                    // any other reader gives Visible.
                    UpdateVisibility();
                }
            }
        }

        /// <summary>
        /// A plain write-through toggle. No other property or flag in this class reads it.
        /// </summary>
        public bool MultiLanguageEnabled
        {
            get
            {
                return config.MultiLanguageEnabled;
            }
            set
            {
                if (value != config.MultiLanguageEnabled)
                {
                    config.MultiLanguageEnabled = value;
                    config.MultiLanguageEnabledSpecified = true;
                    RaisePropertyChanged("MultiLanguageEnabled");
                }
            }
        }

        /// <summary>
        /// Camera size and snapshot path do not depend on this toggle here. They keep their values
        /// whether the camera is on or off.
        /// </summary>
        public bool CameraEnabled
        {
            get
            {
                return config.CameraEnabled;
            }
            set
            {
                if (value != config.CameraEnabled)
                {
                    config.CameraEnabled = value;
                    config.CameraEnabledSpecified = true;
                    RaisePropertyChanged("CameraEnabled");
                }
            }
        }

        /// <summary>
        /// Held as ushort, 0 to 65535. Height and width are stored independently, and nothing here
        /// keeps an aspect ratio or checks one against the other.
        /// </summary>
        public ushort CameraHeight
        {
            get
            {
                return config.CameraHeight;
            }
            set
            {
                if (value != config.CameraHeight)
                {
                    config.CameraHeight = value;
                    config.CameraHeightSpecified = true;
                    RaisePropertyChanged("CameraHeight");
                }
            }
        }

        /// <summary>
        /// Same range as CameraHeight. A width of 0 passes the guard and is stored like any other
        /// value.
        /// </summary>
        public ushort CameraWidth
        {
            get
            {
                return config.CameraWidth;
            }
            set
            {
                if (value != config.CameraWidth)
                {
                    config.CameraWidth = value;
                    config.CameraWidthSpecified = true;
                    RaisePropertyChanged("CameraWidth");
                }
            }
        }

        /// <summary>
        /// String equality here is by value. Null and the empty string differ, so clearing a field
        /// that was null still counts as a change and notifies.
        /// </summary>
        public string CameraSnapshotPath
        {
            get
            {
                return config.CameraSnapshotPath;
            }
            set
            {
                // String setters in this class set no Specified flag. Only the value changes and
                // one notification is raised.
                if (value != config.CameraSnapshotPath)
                {
                    config.CameraSnapshotPath = value;
                    RaisePropertyChanged("CameraSnapshotPath");
                }
            }
        }

        /// <summary>
        /// Drives UPT1000Visibility. None hides the port field with Hidden, which keeps its layout
        /// space, rather than Collapsed.
        /// </summary>
        public Kiosk.Configuration.castlesTerminalTypes CastlesTerminal
        {
            get
            {
                return config.CastlesTerminal;
            }
            // This setter stores the value, notifies and recomputes the flags, but it writes no
            // Specified flag, unlike most enum setters here.
            set
            {
                if (value != config.CastlesTerminal)
                {
                    config.CastlesTerminal = value;
                    RaisePropertyChanged("CastlesTerminal");
                    // Recomputes UPT1000Visibility. For example, None gives Hidden and any
                    // terminal gives Visible, while UPT1000Port keeps its text in both cases.
                    UpdateVisibility();
                }
            }
        }

        /// <summary>
        /// None is a listed value, so it can be chosen here to hide the port field.
        /// </summary>
        public IEnumerable<Kiosk.Configuration.castlesTerminalTypes> CastlesTerminals
        {
            get
            {
                return Enum.GetValues(typeof(Kiosk.Configuration.castlesTerminalTypes)).Cast<Kiosk.Configuration.castlesTerminalTypes>();
            }
        }

        public IEnumerable<Kiosk.Configuration.billValidatorTypes> BillValidators
        {
            get
            {
                return Enum.GetValues(typeof(Kiosk.Configuration.billValidatorTypes)).Cast<Kiosk.Configuration.billValidatorTypes>();
            }
        }

        /// <summary>
        /// Independent of SuccessAudioAlert. Each alert toggle has its own field and Specified
        /// flag.
        /// </summary>
        public bool CancelationAudioAlert
        {
            get
            {
                return config.CancelationAudioAlert;
            }
            set
            {
                if (value != config.CancelationAudioAlert)
                {
                    config.CancelationAudioAlert = value;
                    config.CancelationAudioAlertSpecified = true;
                    RaisePropertyChanged("CancelationAudioAlert");
                }
            }
        }

        /// <summary>
        /// Kept as the raw text the user typed. Nothing here parses or checks it.
        /// </summary>
        public string CreditHandlerCCReloadAmounts
        {
            get
            {
                // The getter returns whatever text was last stored, including null if the field
                // was never set.
                return config.CreditHandlerCCReloadAmounts;
            }
            set
            {
                if (value != config.CreditHandlerCCReloadAmounts)
                {
                    config.CreditHandlerCCReloadAmounts = value;
                    RaisePropertyChanged("CreditHandlerCCReloadAmounts");
                }
            }
        }

        /// <summary>
        /// This is the only property whose setter calls UpdateMSR. The reader is forced to None or
        /// shown again only through a change here.
        /// </summary>
        public Kiosk.Configuration.creditHandlerClientTypes CreditHandlerClient
        {
            get
            {
                return config.CreditHandlerClient;
            }
            // UpdateMSR runs on every change, so the magnetic stripe reader is re-evaluated
            // whenever the client changes. UpdateVisibility then refreshes the Heartland, Lynk and
            // USAT panels, which depend only on this value.
            set
            {
                // When the guard blocks an equal value, neither UpdateMSR nor UpdateVisibility
                // runs. Re-selecting the current client therefore leaves the reader choice
                // untouched.
                if (value != config.CreditHandlerClient)
                {
                    config.CreditHandlerClient = value;
                    config.CreditHandlerClientSpecified = true;
                    RaisePropertyChanged("CreditHandlerClient");
                    // UpdateMSR runs before UpdateVisibility. Example, switching Heartland to
                    // Lynk: the reader is set to None and its field is Hidden, then LynkVisibility
                    // becomes Visible while HeartlandVisibility and USATVisibility become
                    // Collapsed.
                    UpdateMSR();
                    UpdateVisibility();
                }
            }
        }

        /// <summary>
        /// For the clients in pList the magnetic stripe reader is forced to None and its field
        /// hidden. For any other client the field is shown again.
        /// </summary>
        private void UpdateMSR()
        {
            // Matching is by enum value, so only these three clients suppress the reader. Adding a
            // client to this list is the only way to make it suppress the reader too.
            var pList = new System.Collections.Generic.List<Configuration.creditHandlerClientTypes> { Kiosk.Configuration.creditHandlerClientTypes.Lynk, Kiosk.Configuration.creditHandlerClientTypes.Nayax, Kiosk.Configuration.creditHandlerClientTypes.Castles };
            // Uses List.Contains with default enum equality. For example, Castles matches and
            // hides the reader, while Heartland and USAT fall through to Visible.
            if (pList.Contains(config.CreditHandlerClient))
            {
                // The reset is one-way. Switching from Nayax back to another client shows the
                // field again, but the reader stays None until the user picks one.
                MagneticStripeReader = Kiosk.Configuration.magneticStripeReaderTypes.None;
                // Hidden rather than Collapsed, so the reader row keeps its space and the form
                // does not shift when the client changes.
                MagneticStripeReaderVisibility = Visibility.Hidden;
            }
            else
                MagneticStripeReaderVisibility = Visibility.Visible;
        }

        /// <summary>
        /// Lists every client, including Lynk, Nayax and Castles, which suppress the reader, and
        /// Heartland and USAT, which each open their own panel.
        /// </summary>
        public IEnumerable<Kiosk.Configuration.creditHandlerClientTypes> CreditHandlerClients
        {
            get
            {
                return Enum.GetValues(typeof(Kiosk.Configuration.creditHandlerClientTypes)).Cast<Kiosk.Configuration.creditHandlerClientTypes>();
            }
        }

        /// <summary>
        /// Stored as a byte, so the range is 0–255. A typed value outside that range fails WPF
        /// binding conversion and never reaches this setter.
        /// </summary>
        public byte CreditHandlerMaxLifetime
        {
            get
            {
                return config.CreditHandlerMaxLifetime;
            }
            set
            {
                // For example, 0 and 255 are both accepted. The guard compares byte values only,
                // so the same number typed again raises nothing.
                if (value != config.CreditHandlerMaxLifetime)
                {
                    config.CreditHandlerMaxLifetime = value;
                    config.CreditHandlerMaxLifetimeSpecified = true;
                    RaisePropertyChanged("CreditHandlerMaxLifetime");
                }
            }
        }

        /// <summary>
        /// Held as ushort, 0 to 65535. No lower bound is enforced here, so 0 attempts is stored
        /// like any other count.
        /// </summary>
        public ushort CreditHandlerMaxNumberOfAttempts
        {
            get
            {
                return config.CreditHandlerMaxNumberOfAttempts;
            }
            set
            {
                if (value != config.CreditHandlerMaxNumberOfAttempts)
                {
                    config.CreditHandlerMaxNumberOfAttempts = value;
                    config.CreditHandlerMaxNumberOfAttemptsSpecified = true;
                    RaisePropertyChanged("CreditHandlerMaxNumberOfAttempts");
                }
            }
        }

        /// <summary>
        /// Independent of CreditHandlerOfflineSales in this class. Turning one on or off does not
        /// change the other.
        /// </summary>
        public bool CreditHandlerOfflineCreditCardSales
        {
            get
            {
                return config.CreditHandlerOfflineCreditCardSales;
            }
            set
            {
                if (value != config.CreditHandlerOfflineCreditCardSales)
                {
                    config.CreditHandlerOfflineCreditCardSales = value;
                    config.CreditHandlerOfflineCreditCardSalesSpecified = true;
                    RaisePropertyChanged("CreditHandlerOfflineCreditCardSales");
                }
            }
        }

        public bool SuccessAudioAlert
        {
            get
            {
                return config.SuccessAudioAlert;
            }
            set
            {
                if (value != config.SuccessAudioAlert)
                {
                    config.SuccessAudioAlert = value;
                    config.SuccessAudioAlertSpecified = true;
                    RaisePropertyChanged("SuccessAudioAlert");
                }
            }
        }

        /// <summary>
        /// Toggling this does not touch CreditHandlerOfflineSalesDefaultBalance, which keeps its
        /// value either way.
        /// </summary>
        public bool CreditHandlerOfflineSales
        {
            get
            {
                return config.CreditHandlerOfflineSales;
            }
            set
            {
                if (value != config.CreditHandlerOfflineSales)
                {
                    config.CreditHandlerOfflineSales = value;
                    config.CreditHandlerOfflineSalesSpecified = true;
                    RaisePropertyChanged("CreditHandlerOfflineSales");
                }
            }
        }

        /// <summary>
        /// Decimal equality ignores scale. Typing 5.00 over a stored 5 counts as no change, so no
        /// PropertyChanged is raised and the Specified flag is left as it was.
        /// </summary>
        public decimal CreditHandlerOfflineSalesDefaultBalance
        {
            get
            {
                return config.CreditHandlerOfflineSalesDefaultBalance;
            }
            set
            {
                if (value != config.CreditHandlerOfflineSalesDefaultBalance)
                {
                    config.CreditHandlerOfflineSalesDefaultBalance = value;
                    config.CreditHandlerOfflineSalesDefaultBalanceSpecified = true;
                    RaisePropertyChanged("CreditHandlerOfflineSalesDefaultBalance");
                }
            }
        }

        /// <summary>
        /// Held as uint, 0 to 4294967295 seconds. Nothing here sets a lower bound, so an interval
        /// of 0 is accepted.
        /// </summary>
        public uint CreditHandlerRetryIntervalSeconds
        {
            get
            {
                return config.CreditHandlerRetryIntervalSeconds;
            }
            set
            {
                if (value != config.CreditHandlerRetryIntervalSeconds)
                {
                    config.CreditHandlerRetryIntervalSeconds = value;
                    config.CreditHandlerRetryIntervalSecondsSpecified = true;
                    RaisePropertyChanged("CreditHandlerRetryIntervalSeconds");
                }
            }
        }

        /// <summary>
        /// No flag depends on this choice, so unlike the other hardware setters it does not rerun
        /// UpdateVisibility.
        /// </summary>
        public Kiosk.Configuration.doorSwitchTypes DoorSwitch
        {
            get
            {
                return config.DoorSwitch;
            }
            set
            {
                if (value != config.DoorSwitch)
                {
                    config.DoorSwitch = value;
                    config.DoorSwitchSpecified = true;
                    RaisePropertyChanged("DoorSwitch");
                }
            }
        }

        /// <summary>
        /// Lists every declared door switch value for the combo box, built again on each read.
        /// </summary>
        public IEnumerable<Kiosk.Configuration.doorSwitchTypes> DoorSwitches
        {
            get
            {
                return Enum.GetValues(typeof(Kiosk.Configuration.doorSwitchTypes)).Cast<Kiosk.Configuration.doorSwitchTypes>();
            }
        }

        /// <summary>
        /// Kept as a string. Nothing here parses it, and switching the scanner away from the 4500
        /// model leaves the stored text unchanged.
        /// </summary>
        public string DP4500ComparisonThreshold
        {
            get
            {
                return config.DP4500ComparisonThreshold;
            }
            set
            {
                if (value != config.DP4500ComparisonThreshold)
                {
                    config.DP4500ComparisonThreshold = value;
                    RaisePropertyChanged("DP4500ComparisonThreshold");
                }
            }
        }

        /// <summary>
        /// Two flags depend on this choice: FingerprintScannerDP4050Visibility
        /// (Digital_Persona_U_are_U_4500 only) and USATEcommerceVisibility (anything but None). The
        /// call to UpdateVisibility must stay.
        /// </summary>
        public Kiosk.Configuration.fingerprintScannerTypes FingerprintScanner
        {
            get
            {
                return config.FingerprintScanner;
            }
            // The guard means choosing the scanner already stored skips UpdateVisibility. Both
            // fingerprint-related flags then keep their current values.
            set
            {
                if (value != config.FingerprintScanner)
                {
                    config.FingerprintScanner = value;
                    config.FingerprintScannerSpecified = true;
                    RaisePropertyChanged("FingerprintScanner");
                    UpdateVisibility();
                }
            }
        }

        /// <summary>
        /// Includes None, the one value that collapses USATEcommerceVisibility.
        /// </summary>
        public IEnumerable<Kiosk.Configuration.fingerprintScannerTypes> FingerprintScanners
        {
            get
            {
                return Enum.GetValues(typeof(Kiosk.Configuration.fingerprintScannerTypes)).Cast<Kiosk.Configuration.fingerprintScannerTypes>();
            }
        }

        /// <summary>
        /// Kept when BillValidatorReader becomes None. Only the port field's visibility changes,
        /// and the stored text does not.
        /// </summary>
        public string BillValidatorPort
        {
            get
            {
                return config.BillValidatorPort;
            }
            set
            {
                if (value != config.BillValidatorPort)
                {
                    config.BillValidatorPort = value;
                    RaisePropertyChanged("BillValidatorPort");
                }
            }
        }

        /// <summary>
        /// Collapsed, not Hidden, when no bill validator is chosen, so the port row takes no layout
        /// space at all.
        /// </summary>
        private Visibility _billValidatorPortVisibility;
        public Visibility BillValidatorPortVisibility
        {
            get
            {
                return _billValidatorPortVisibility;
            }
            set
            {
                _billValidatorPortVisibility = value;
                RaisePropertyChanged("BillValidatorPortVisibility");
            }
        }

        /// <summary>
        /// Visible only for Digital_Persona_U_are_U_4500. Every other scanner value, None included,
        /// gives Collapsed.
        /// </summary>
        private Visibility _fingerprintScannerDP4050Visibility;
        public Visibility FingerprintScannerDP4050Visibility
        {
            get
            {
                return _fingerprintScannerDP4050Visibility;
            }
            set
            {
                _fingerprintScannerDP4050Visibility = value;
                RaisePropertyChanged("FingerprintScannerDP4050Visibility");
            }
        }

        /// <summary>
        /// Visible only when CreditHandlerClient is Heartland, and set on each UpdateVisibility
        /// pass.
        /// </summary>
        private Visibility _heartlandVisibility;
        public Visibility HeartlandVisibility
        {
            get
            {
                return _heartlandVisibility;
            }
            set
            {
                _heartlandVisibility = value;
                RaisePropertyChanged("HeartlandVisibility");
            }
        }


        /// <summary>
        /// Visible only when CreditHandlerClient is Lynk. That same choice also makes UpdateMSR
        /// hide the magnetic stripe reader.
        /// </summary>
        private Visibility lynkVisibility;
        public Visibility LynkVisibility
        {
            get
            {
                return lynkVisibility;
            }
            set
            {
                lynkVisibility = value;
                RaisePropertyChanged("LynkVisibility");
            }
        }

        /// <summary>
        /// Lynk settings are stored whether or not Lynk is the chosen client. Switching away only
        /// collapses the panel and leaves these values in config.
        /// </summary>
        public ushort LynkRetryInterval
        {
            get
            {
                return config.LynkRetryInterval;
            }
            set
            {
                if (value != config.LynkRetryInterval)
                {
                    config.LynkRetryInterval = value;
                    config.LynkRetryIntervalSpecified = true;
                    RaisePropertyChanged("LynkRetryInterval");
                }
            }
        }

        /// <summary>
        /// Held as ushort, 0 to 65535. It is not checked against LynkMaxNumberPiggybackAttempts or
        /// any other count.
        /// </summary>
        public ushort LynkMaxNumberAttempts
        {
            get
            {
                return config.LynkMaxNumberAttempts;
            }
            set
            {
                if (value != config.LynkMaxNumberAttempts)
                {
                    config.LynkMaxNumberAttempts = value;
                    config.LynkMaxNumberAttemptsSpecified = true;
                    RaisePropertyChanged("LynkMaxNumberAttempts");
                }
            }
        }

        /// <summary>
        /// Stored independently of LynkMaxNumberAttempts. Nothing here requires one to be smaller
        /// than the other.
        /// </summary>
        public ushort LynkMaxNumberPiggybackAttempts
        {
            get
            {
                return config.LynkMaxNumberPiggybackAttempts;
            }
            set
            {
                if (value != config.LynkMaxNumberPiggybackAttempts)
                {
                    config.LynkMaxNumberPiggybackAttempts = value;
                    config.LynkMaxNumberPiggybackAttemptsSpecified = true;
                    RaisePropertyChanged("LynkMaxNumberPiggybackAttempts");
                }
            }
        }

        /// <summary>
        /// UpdateMSR assigns None through this setter, so that forced reset also marks
        /// MagneticStripeReaderSpecified true and notifies. If the reader was already None, the
        /// guard skips both.
        /// </summary>
        public Kiosk.Configuration.magneticStripeReaderTypes MagneticStripeReader
        {
            get
            {
                return config.MagneticStripeReader;
            }
            set
            {
                if (value != config.MagneticStripeReader)
                {
                    config.MagneticStripeReader = value;
                    config.MagneticStripeReaderSpecified = true;
                    RaisePropertyChanged("MagneticStripeReader");
                }
            }
        }

        /// <summary>
        /// Offers every reader type. Once Lynk, Nayax or Castles is chosen the field is Hidden, so
        /// these choices cannot be picked through it.
        /// </summary>
        public IEnumerable<Kiosk.Configuration.magneticStripeReaderTypes> MagneticStripeReaders
        {
            get
            {
                return Enum.GetValues(typeof(Kiosk.Configuration.magneticStripeReaderTypes)).Cast<Kiosk.Configuration.magneticStripeReaderTypes>();
            }
        }
        /// <summary>
        /// Only UpdateMSR assigns this, and the constructor does not call it. Until a credit
        /// handler is chosen it keeps the enum default, Visible, whatever client was loaded.
        /// </summary>
        private Visibility magneticStripeReaderVisibility;
        /// <summary>
        /// Unlike the other flags, UpdateVisibility never assigns this one. It changes only when
        /// CreditHandlerClient changes.
        /// </summary>
        public Visibility MagneticStripeReaderVisibility
        {
            get
            {
                return magneticStripeReaderVisibility;
            }
            set
            {
                magneticStripeReaderVisibility = value;
                RaisePropertyChanged("MagneticStripeReaderVisibility");
            }
        }

        /// <summary>
        /// Stored exactly as entered into the object that Save passes to config.Save(). No trimming
        /// or masking is done here.
        /// </summary>
        public string MiddlewareApiKey
        {
            get
            {
                return config.MiddlewareApiKey;
            }
            set
            {
                if (value != config.MiddlewareApiKey)
                {
                    config.MiddlewareApiKey = value;
                    RaisePropertyChanged("MiddlewareApiKey");
                }
            }
        }

        /// <summary>
        /// One of nine Middleware uint settings. Each is stored on its own with the same guard and
        /// Specified pattern, and none is checked against the others.
        /// </summary>
        public uint MiddlewareSendCollections
        {
            get
            {
                return config.MiddlewareSendCollections;
            }
            set
            {
                if (value != config.MiddlewareSendCollections)
                {
                    config.MiddlewareSendCollections = value;
                    config.MiddlewareSendCollectionsSpecified = true;
                    RaisePropertyChanged("MiddlewareSendCollections");
                }
            }
        }

        /// <summary>
        /// Held as uint, so values from 0 to 4294967295 are accepted without a range check.
        /// </summary>
        public uint MiddlewareSendHeartbeat
        {
            get
            {
                return config.MiddlewareSendHeartbeat;
            }
            set
            {
                if (value != config.MiddlewareSendHeartbeat)
                {
                    config.MiddlewareSendHeartbeat = value;
                    config.MiddlewareSendHeartbeatSpecified = true;
                    RaisePropertyChanged("MiddlewareSendHeartbeat");
                }
            }
        }

        public uint MiddlewareSendMessages
        {
            get
            {
                return config.MiddlewareSendMessages;
            }
            set
            {
                if (value != config.MiddlewareSendMessages)
                {
                    config.MiddlewareSendMessages = value;
                    config.MiddlewareSendMessagesSpecified = true;
                    RaisePropertyChanged("MiddlewareSendMessages");
                }
            }
        }

        public uint MiddlewareSendReloads
        {
            get
            {
                return config.MiddlewareSendReloads;
            }
            set
            {
                if (value != config.MiddlewareSendReloads)
                {
                    config.MiddlewareSendReloads = value;
                    config.MiddlewareSendReloadsSpecified = true;
                    RaisePropertyChanged("MiddlewareSendReloads");
                }
            }
        }

        public uint MiddlewareSendSales
        {
            get
            {
                return config.MiddlewareSendSales;
            }
            set
            {
                if (value != config.MiddlewareSendSales)
                {
                    config.MiddlewareSendSales = value;
                    config.MiddlewareSendSalesSpecified = true;
                    RaisePropertyChanged("MiddlewareSendSales");
                }
            }
        }

        /// <summary>
        /// Same guard-store-flag-notify pattern as the other Middleware uint settings. No flag or
        /// other property depends on it.
        /// </summary>
        public uint MiddlewareUpdateLocation
        {
            get
            {
                return config.MiddlewareUpdateLocation;
            }
            set
            {
                if (value != config.MiddlewareUpdateLocation)
                {
                    config.MiddlewareUpdateLocation = value;
                    config.MiddlewareUpdateLocationSpecified = true;
                    RaisePropertyChanged("MiddlewareUpdateLocation");
                }
            }
        }

        public uint MiddlewareUpdateProducts
        {
            get
            {
                return config.MiddlewareUpdateProducts;
            }
            set
            {
                if (value != config.MiddlewareUpdateProducts)
                {
                    config.MiddlewareUpdateProducts = value;
                    config.MiddlewareUpdateProductsSpecified = true;
                    RaisePropertyChanged("MiddlewareUpdateProducts");
                }
            }
        }

        public uint MiddlewareUpdateAdvertisements
        {
            get
            {
                return config.MiddlewareUpdateAdvertisements;
            }
            set
            {
                if (value != config.MiddlewareUpdateAdvertisements)
                {
                    config.MiddlewareUpdateAdvertisements = value;
                    config.MiddlewareUpdateAdvertisementsSpecified = true;
                    RaisePropertyChanged("MiddlewareUpdateAdvertisements");
                }
            }
        }

        /// <summary>
        /// No cross-check links this to the other Middleware values. A 0 here is stored like any
        /// other number.
        /// </summary>
        public uint MiddlewareUpdateConfiguration
        {
            get
            {
                return config.MiddlewareUpdateConfiguration;
            }
            set
            {
                if (value != config.MiddlewareUpdateConfiguration)
                {
                    config.MiddlewareUpdateConfiguration = value;
                    config.MiddlewareUpdateConfigurationSpecified = true;
                    RaisePropertyChanged("MiddlewareUpdateConfiguration");
                }
            }
        }

        /// <summary>
        /// Stored as text only. Nothing here checks that it is a well-formed URI before Save.
        /// </summary>
        public string MiddlewareUri
        {
            get
            {
                return config.MiddlewareUri;
            }
            set
            {
                if (value != config.MiddlewareUri)
                {
                    config.MiddlewareUri = value;
                    RaisePropertyChanged("MiddlewareUri");
                }
            }
        }

        /// <summary>
        /// An empty name is stored as entered. Because of the string guard, assigning the same text
        /// twice raises one notification.
        /// </summary>
        public string Name
        {
            get
            {
                return config.Name;
            }
            set
            {
                if (value != config.Name)
                {
                    config.Name = value;
                    RaisePropertyChanged("Name");
                }
            }
        }

        /// <summary>
        /// Drives NayaxTerminalPortVisibility. None hides the port field with Hidden, so the layout
        /// does not shift.
        /// </summary>
        public Kiosk.Configuration.nayaxTerminalTypes NayaxTerminal
        {
            get
            {
                return config.NayaxTerminal;
            }
            // Like CastlesTerminal, this setter writes no Specified flag. It also does not call
            // UpdateMSR, so the Nayax terminal choice does not affect the magnetic stripe reader;
            // only the Nayax credit client does that.
            set
            {
                if (value != config.NayaxTerminal)
                {
                    config.NayaxTerminal = value;
                    RaisePropertyChanged("NayaxTerminal");
                    UpdateVisibility();
                }
            }
        }

        /// <summary>
        /// Includes None, which makes NayaxTerminalPortVisibility Hidden.
        /// </summary>
        public IEnumerable<Kiosk.Configuration.nayaxTerminalTypes> NayaxTerminals
        {
            get
            {
                return Enum.GetValues(typeof(Kiosk.Configuration.nayaxTerminalTypes)).Cast<Kiosk.Configuration.nayaxTerminalTypes>();
            }
        }

        /// <summary>
        /// Kept when NayaxTerminal becomes None. The port text survives a hide and show.
        /// </summary>
        public string NayaxTerminalPort
        {
            get
            {
                return config.NayaxTerminalPort;
            }
            set
            {
                if (value != config.NayaxTerminalPort)
                {
                    config.NayaxTerminalPort = value;
                    RaisePropertyChanged("NayaxTerminalPort");
                }
            }
        }


        /// <summary>
        /// Hidden rather than Collapsed, so the row keeps its space when no Nayax terminal is
        /// chosen.
        /// </summary>
        private Visibility nayaxTerminalPortVisibility;
        public Visibility NayaxTerminalPortVisibility
        {
            get
            {
                return nayaxTerminalPortVisibility;
            }
            set
            {
                nayaxTerminalPortVisibility = value;
                RaisePropertyChanged("NayaxTerminalPortVisibility");
            }
        }

        /// <summary>
        /// Held as ushort, 0 to 65535. No ordering against SessionTimeout is enforced here.
        /// </summary>
        public ushort ScreenSaverTimeout
        {
            get
            {
                return config.ScreenSaverTimeout;
            }
            set
            {
                if (value != config.ScreenSaverTimeout)
                {
                    config.ScreenSaverTimeout = value;
                    config.ScreenSaverTimeoutSpecified = true;
                    RaisePropertyChanged("ScreenSaverTimeout");
                }
            }
        }

        public bool DisplayReceiptOptional
        {
            get
            {
                return config.DisplayReceiptOptional;
            }
            set
            {
                if (value != config.DisplayReceiptOptional)
                {
                    config.DisplayReceiptOptional = value;
                    config.DisplayReceiptOptionalSpecified = true;
                    RaisePropertyChanged("DisplayReceiptOptional");
                }
            }
        }

        /// <summary>
        /// Independent of DisplayReceiptOptional here. The timeout is kept whether or not the
        /// receipt is optional.
        /// </summary>
        public ushort DisplayReceiptTimeout
        {
            get
            {
                return config.DisplayReceiptTimeout;
            }
            set
            {
                if (value != config.DisplayReceiptTimeout)
                {
                    config.DisplayReceiptTimeout = value;
                    config.DisplayReceiptTimeoutSpecified = true;
                    RaisePropertyChanged("DisplayReceiptTimeout");
                }
            }
        }

        /// <summary>
        /// Drives TemperatureVisibility. None collapses the temperature section, but the five
        /// monitor entries the constructor added stay in config.
        /// </summary>
        public Kiosk.Configuration.sensorBoardTypes SensorBoard
        {
            get
            {
                return config.SensorBoard;
            }
            // Recomputes TemperatureVisibility. For example, None gives Collapsed, and any board
            // gives Visible with the five monitors still bound.
            set
            {
                if (value != config.SensorBoard)
                {
                    config.SensorBoard = value;
                    config.SensorBoardSpecified = true;
                    RaisePropertyChanged("SensorBoard");
                    UpdateVisibility();
                }
            }
        }

        /// <summary>
        /// Lists every sensor board value, None included, for the combo box.
        /// </summary>
        public IEnumerable<Kiosk.Configuration.sensorBoardTypes> SensorBoards
        {
            get
            {
                return Enum.GetValues(typeof(Kiosk.Configuration.sensorBoardTypes)).Cast<Kiosk.Configuration.sensorBoardTypes>();
            }
        }

        /// <summary>
        /// Held as ushort. The guard stops a re-typed equal value from setting
        /// SessionTimeoutSpecified again, although that flag may already be true.
        /// </summary>
        public ushort SessionTimeout
        {
            get
            {
                return config.SessionTimeout;
            }
            set
            {
                if (value != config.SessionTimeout)
                {
                    config.SessionTimeout = value;
                    config.SessionTimeoutSpecified = true;
                    RaisePropertyChanged("SessionTimeout");
                }
            }
        }

        /// <summary>
        /// Decimal has no NaN or rounding drift from binary fractions. A typed 0.1 is stored and
        /// compared exactly.
        /// </summary>
        public decimal ShoppingCartMaxAmount
        {
            get
            {
                return config.ShoppingCartMaxAmount;
            }
            set
            {
                if (value != config.ShoppingCartMaxAmount)
                {
                    config.ShoppingCartMaxAmount = value;
                    config.ShoppingCartMaxAmountSpecified = true;
                    RaisePropertyChanged("ShoppingCartMaxAmount");
                }
            }
        }

        /// <summary>
        /// Held as ushort, 0 to 65535. It is not checked against ShoppingCartMaxAmount.
        /// </summary>
        public ushort ShoppingCartMaxQuantity
        {
            get
            {
                return config.ShoppingCartMaxQuantity;
            }
            set
            {
                if (value != config.ShoppingCartMaxQuantity)
                {
                    config.ShoppingCartMaxQuantity = value;
                    config.ShoppingCartMaxQuantitySpecified = true;
                    RaisePropertyChanged("ShoppingCartMaxQuantity");
                }
            }
        }

        /// <summary>
        /// Kept when SensorBoard is None. The flag change does not reset it.
        /// </summary>
        public ushort TemperatureLogInterval
        {
            get
            {
                return config.TemperatureLogInterval;
            }
            set
            {
                if (value != config.TemperatureLogInterval)
                {
                    config.TemperatureLogInterval = value;
                    config.TemperatureLogIntervalSpecified = true;
                    RaisePropertyChanged("TemperatureLogInterval");
                }
            }
        }

        /// <summary>
        /// Kept when CastlesTerminal becomes None. Only UPT1000Visibility changes.
        /// </summary>
        public string UPT1000Port
        {
            get
            {
                return config.UPT1000Port;
            }
            set
            {
                if (value != config.UPT1000Port)
                {
                    config.UPT1000Port = value;
                    RaisePropertyChanged("UPT1000Port");
                }
            }
        }


        /// <summary>
        /// Hidden rather than Collapsed when CastlesTerminal is None, so the port row keeps its
        /// space.
        /// </summary>
        private Visibility _UPT1000Visibility;
        public Visibility UPT1000Visibility
        {
            get
            {
                return _UPT1000Visibility;
            }
            set
            {
                _UPT1000Visibility = value;
                RaisePropertyChanged("UPT1000Visibility");
            }
        }
        /// <summary>
        /// Replaces the whole array with no equality guard and always notifies. TemperatureMonitor1
        /// to TemperatureMonitor5 are built once in the constructor and are not rebuilt here.
        /// </summary>
        public Kiosk.Configuration.temperatureMonitorType[] TemperatureMonitors
        {
            get
            {
                return config.TemperatureMonitors;
            }
            set
            {
                // After a new array is assigned, TemperatureMonitor1 to TemperatureMonitor5 still
                // wrap the objects they were given, which may no longer be in
                // config.TemperatureMonitors.
                config.TemperatureMonitors = value;
                RaisePropertyChanged("TemperatureMonitors");
            }
        }

        /// <summary>
        /// Assigning a different view model here only swaps the field. config.TemperatureMonitors
        /// is not touched.
        /// </summary>
        private TemperatureMonitorViewModel temperatureMonitor1;
        /// <summary>
        /// Each of the five wraps the object that GetTemperatureMonitor returned for its Id, "1" to
        /// "5" in order.
        /// </summary>
        public TemperatureMonitorViewModel TemperatureMonitor1
        {
            get
            {
                return temperatureMonitor1;
            }
            set
            {
                temperatureMonitor1 = value;
                RaisePropertyChanged("TemperatureMonitor1");
            }
        }

        private TemperatureMonitorViewModel temperatureMonitor2;
        public TemperatureMonitorViewModel TemperatureMonitor2
        {
            get
            {
                return temperatureMonitor2;
            }
            set
            {
                temperatureMonitor2 = value;
                RaisePropertyChanged("TemperatureMonitor2");
            }
        }

        private TemperatureMonitorViewModel temperatureMonitor3;
        public TemperatureMonitorViewModel TemperatureMonitor3
        {
            get
            {
                return temperatureMonitor3;
            }
            set
            {
                temperatureMonitor3 = value;
                RaisePropertyChanged("TemperatureMonitor3");
            }
        }

        private TemperatureMonitorViewModel temperatureMonitor4;
        public TemperatureMonitorViewModel TemperatureMonitor4
        {
            get
            {
                return temperatureMonitor4;
            }
            set
            {
                temperatureMonitor4 = value;
                RaisePropertyChanged("TemperatureMonitor4");
            }
        }

        private TemperatureMonitorViewModel temperatureMonitor5;
        public TemperatureMonitorViewModel TemperatureMonitor5
        {
            get
            {
                return temperatureMonitor5;
            }
            set
            {
                temperatureMonitor5 = value;
                RaisePropertyChanged("TemperatureMonitor5");
            }
        }


        /// <summary>
        /// Collapsed only when SensorBoard is None, so the whole temperature section then takes no
        /// space.
        /// </summary>
        private Visibility _temperatureVisibility;
        public Visibility TemperatureVisibility
        {
            get
            {
                return _temperatureVisibility;
            }
            set
            {
                _temperatureVisibility = value;
                RaisePropertyChanged("TemperatureVisibility");
            }
        }
        /// <summary>
        /// Choosing a pricing type does not reset TieredPricingFee. The two are stored
        /// independently.
        /// </summary>
        public Kiosk.Configuration.tieredPricingTypes TieredPricingType
        {
            get
            {
                return config.TieredPricingType;
            }
            set
            {
                if (value != config.TieredPricingType)
                {
                    config.TieredPricingType = value;
                    config.TieredPricingTypeSpecified = true;
                    RaisePropertyChanged("TieredPricingType");
                }
            }
        }

        public IEnumerable<Kiosk.Configuration.tieredPricingTypes> TieredPricingTypes
        {
            get
            {
                return Enum.GetValues(typeof(Kiosk.Configuration.tieredPricingTypes)).Cast<Kiosk.Configuration.tieredPricingTypes>();
            }
        }

        /// <summary>
        /// For example, 2.50 over a stored 2.5 is equal for decimal, so nothing is written and no
        /// notification is raised.
        /// </summary>
        public decimal TieredPricingFee
        {
            get
            {
                return config.TieredPricingFee;
            }
            set
            {
                if (value != config.TieredPricingFee)
                {
                    config.TieredPricingFee = value;
                    config.TieredPricingFeeSpecified = true;
                    RaisePropertyChanged("TieredPricingFee");
                }
            }
        }


        /// <summary>
        /// Visible only when CreditHandlerClient is USAT, and set on each UpdateVisibility pass.
        /// </summary>
        private Visibility _usatVisibility;
        public Visibility USATVisibility
        {
            get
            {
                return _usatVisibility;
            }
            set
            {
                _usatVisibility = value;
                RaisePropertyChanged("USATVisibility");
            }
        }

        /// <summary>
        /// Computed from FingerprintScanner, not from CreditHandlerClient. It is Visible for any
        /// scanner other than None.
        /// </summary>
        private Visibility _usatEcommerceVisibility;
        public Visibility USATEcommerceVisibility
        {
            get
            {
                return _usatEcommerceVisibility;
            }
            set
            {
                _usatEcommerceVisibility = value;
                RaisePropertyChanged("USATEcommerceVisibility");
            }
        }

        /// <summary>
        /// Precondition: config must not be null. UpdateVisibility reads it at once, and a null
        /// would throw NullReferenceException. Backing fields are set directly because nothing is
        /// bound yet.
        /// </summary>
        public KioskConfigurationViewModel(Kiosk.Configuration.KioskConfiguration config)
        {
            // Must be assigned first, because UpdateVisibility and GetTemperatureMonitor both read
            // config.
            this.config = config;
            // Computes the ten flags from the loaded values. MagneticStripeReaderVisibility is not
            // among them and keeps its default until the client changes.
            UpdateVisibility();
            // Each call adds the monitor to config if its Id is missing. Construction alone can
            // therefore change config, so Compare may return false before the user edits anything.
            temperatureMonitor1 = new TemperatureMonitorViewModel(GetTemperatureMonitor("1"));
            // Ids are looked up one by one, so any that are absent are appended in the order 2, 3,
            // 4, 5 after the entries already stored.
            temperatureMonitor2 = new TemperatureMonitorViewModel(GetTemperatureMonitor("2"));
            temperatureMonitor3 = new TemperatureMonitorViewModel(GetTemperatureMonitor("3"));
            temperatureMonitor4 = new TemperatureMonitorViewModel(GetTemperatureMonitor("4"));
            temperatureMonitor5 = new TemperatureMonitorViewModel(GetTemperatureMonitor("5"));
        }

        /// <summary>
        /// Recomputes every visibility flag except MagneticStripeReaderVisibility from the current
        /// config. Hidden keeps the control's space in the layout and Collapsed removes it, so
        /// changing one to the other shifts the form. Public so a caller that changed config
        /// directly can resync the screen.
        /// </summary>
        public void UpdateVisibility()
        {
            // For example, a stored barcode scanner of None gives Hidden here, and any other value
            // gives Visible.
            BarcodeScannerNoneVisibility = config.BarcodeScanner == Configuration.barcodeScannerTypes.None ? Visibility.Hidden : Visibility.Visible;
            BillValidatorPortVisibility = config.BillValidatorReader == Kiosk.Configuration.billValidatorTypes.None ? Visibility.Collapsed : Visibility.Visible;
            FingerprintScannerDP4050Visibility = config.FingerprintScanner == Configuration.fingerprintScannerTypes.Digital_Persona_U_are_U_4500 ? Visibility.Visible : Visibility.Collapsed;
            // Heartland, Lynk and USAT are tested separately, so at most one of these three panels
            // is Visible for any single client. Nayax and Castles leave all three Collapsed.
            HeartlandVisibility = config.CreditHandlerClient == Configuration.creditHandlerClientTypes.Heartland ? Visibility.Visible : Visibility.Collapsed;
            LynkVisibility = config.CreditHandlerClient == Kiosk.Configuration.creditHandlerClientTypes.Lynk ? Visibility.Visible : Visibility.Collapsed;
            // NayaxTerminalPortVisibility and UPT1000Visibility use Hidden for None, while
            // BillValidatorPortVisibility and TemperatureVisibility use Collapsed.
            NayaxTerminalPortVisibility = config.NayaxTerminal == Configuration.nayaxTerminalTypes.None ? Visibility.Hidden : Visibility.Visible;
            UPT1000Visibility = config.CastlesTerminal == Configuration.castlesTerminalTypes.None ? Visibility.Hidden : Visibility.Visible;
            TemperatureVisibility = config.SensorBoard == Kiosk.Configuration.sensorBoardTypes.None ? Visibility.Collapsed : Visibility.Visible;
            USATVisibility = config.CreditHandlerClient == Kiosk.Configuration.creditHandlerClientTypes.USAT ? Visibility.Visible : Visibility.Collapsed;
            // Tests FingerprintScanner. For example, Digital_Persona_U_are_U_4500 gives Visible
            // both here and in FingerprintScannerDP4050Visibility.
            USATEcommerceVisibility = config.FingerprintScanner == Kiosk.Configuration.fingerprintScannerTypes.None ? Visibility.Collapsed : Visibility.Visible;
        }
        
        /// <summary>
        /// Returns the monitor whose Id equals id, creating and appending one if absent. The
        /// returned object is the one held in config, so edits to it are edits to the
        /// configuration.
        /// </summary>
        public Kiosk.Configuration.temperatureMonitorType GetTemperatureMonitor(string id)
        {
            // A null array is treated as empty. If duplicate Ids exist, the first in array order
            // wins and the rest are never returned.
            var temperatureMonitor = config.TemperatureMonitors?.Where(x => x.Id == id).FirstOrDefault();
            // Each entry's Id is read during the search, so the array must not hold null elements.
            // The Id match is an ordinal string comparison, so "1" and " 1" are different
            // monitors.
            if (temperatureMonitor == null)
            {
                // The new monitor has only Id set. Every other field keeps its type's default
                // until the monitor view model or the user changes it.
                temperatureMonitor = new Kiosk.Configuration.temperatureMonitorType
                {
                    Id = id
                };
                // Arrays are fixed-size, so the array is rebuilt with the new entry last. Example:
                // starting from Ids "1" and "3", the constructor leaves the order
                // "1","3","2","4","5". The field is written directly, so no TemperatureMonitors
                // notification is raised.
                var list = config.TemperatureMonitors == null ? new List<Kiosk.Configuration.temperatureMonitorType>() : config.TemperatureMonitors.ToList();
                // Appended last, so existing entries keep their positions and only the new one is
                // added at the end.
                list.Add(temperatureMonitor);
                // No TemperaturesMonitorsSpecified-style flag is touched. The new array alone
                // records the added entry.
                config.TemperatureMonitors = list.ToArray();
            }
            // Returns the same instance in both branches, whether it was found or just added, so
            // the caller always gets the object held in config.
            return temperatureMonitor;
        }

        /// <summary>
        /// Returns true without writing when the edited config matches what is stored. Otherwise it
        /// returns the result of config.Save().
        /// </summary>
        public bool Save()
        {
            // A fresh copy is loaded from the database on every call. Compare is therefore always
            // made against stored data, not against the state at construction.
            if (Kiosk.Configuration.KioskConfigurationExtension.Compare(config, new Kiosk.Configuration.KioskConfiguration().LoadFromDB())) return true;
            // Reached only when the compare reports a difference. The result of config.Save() is
            // returned unchanged, so a false from it reaches the caller as false.
            return config.Save();
        }

        /// <summary>
        /// True when the in-memory config matches what is stored. It reads the database on every
        /// call, just as Save does.
        /// </summary>
        public bool Compare()
        {
            // Changes nothing in config or the database. The constructor may already have added
            // temperature monitors, in which case this can return false before any user edit.
            return Kiosk.Configuration.KioskConfigurationExtension.Compare(config, new Kiosk.Configuration.KioskConfiguration().LoadFromDB());
        }
    }
}
