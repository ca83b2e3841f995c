/*
 * Setting keys and the languages the screens can start in. The key strings are the names that
 * settings are stored and looked up by, so changing a constant's text leaves settings saved under
 * the old name unfound. The dotted prefixes group the credit handler, device, multi-language and
 * shopping cart settings. ConfigurationService.GetValue<T> reads any of them, falling back to the
 * caller's default.
 */
namespace ConfigurationService
{
    /// <summary>
    /// Setting keys, as KioskConfigurationExtension loads and saves them.
    /// </summary>
    public static class SettingNames
    {
        public const string ADMINPASSWORD = "AdminPassword";
        public const string CAMERAENABLED = "CameraEnabled";
        public const string CAMERASNAPSHOTPATH = "CameraSnapshotPath";
        public const string CAMERASNAPSHOTUPLOAD = "CameraSnapshotUpload";
        public const string CREDITHANDLER_ALLOWCASHCHECKOUT = "CreditHandler.AllowCashCheckout";
        public const string CREDITHANDLER_CANCELATIONAUDIOALERT = "CreditHandler.CancelationAudioAlert";
        public const string CREDITHANDLER_CASHCHECKOUTZEROCHANGE = "CreditHandler.CashCheckoutZeroChange";
        public const string CREDITHANDLER_CLIENT = "CreditHandler.Client";
        public const string CREDITHANDLER_CREDITHANDLERCCRELOADAMOUNTS = "CreditHandler.CreditHandlerCCReloadAmounts";
        public const string CREDITHANDLER_TRANSACTIONTIMEOUTSECONDS = "CreditHandler.TransactionTimeoutSeconds";
        public const string CREDITHANDLER_USAT_CARDREGISTRATIONAUTOFILL = "CreditHandler.USAT.CardRegistrationAutoFill";
        public const string CREDITHANDLER_USAT_CARDREGISTRATIONSENABLED = "CreditHandler.USAT.CardRegistrationsEnabled";
        public const string DEVICES_BARCODESCANNER = "Devices.BarcodeScanner";
        public const string DEVICES_BARCODESCANNERPLAYSOUND = "Devices.BarcodeScannerPlaySound";
        public const string DEVICES_BILLVALIDATORREADER = "Devices.BillValidatorReader";
        public const string DEVICES_FINGERPRINTSCANNER = "Devices.FingerprintScanner";
        public const string DEVICES_MAGNETICSTRIPEREADER = "Devices.MagneticStripeReader";
        public const string DEVICES_SENSORBOARD = "Devices.SensorBoard";
        public const string DISPLAYRECEIPTOPTIONAL = "DisplayReceiptOptional";
        public const string DISPLAYRECEIPTTIMEOUT = "DisplayReceiptTimeout";
        public const string MULTILANGUAGEENABLED = "MultiLanguageEnabled";
        /// <summary>
        /// Holds one of the defaultLanguages member names below.
        /// </summary>
        public const string MULTILANGUAGE_DEFAULT = "MultiLanguage.Default";
        public const string NAME = "Name";
        public const string OUTOFSERVICELOCKENABLED = "OutOfServiceLockEnabled";
        public const string PASSWORD = "Password";
        public const string PRODUCTSEARCHENABLED = "ProductSearchEnabled";
        public const string SHOPPINGCART_MAXAMOUNT = "ShoppingCart.MaxAmount";
        public const string SHOPPINGCART_MAXQUANTITY = "ShoppingCart.MaxQuantity";
        public const string THEME = "Theme";
    }

    /// <summary>
    /// The languages the screens can start in (setting MultiLanguage.Default).
    /// </summary>
    public enum defaultLanguages
    {
        /// <summary>
        /// GetValue&lt;T&gt; sends enum types to Setting.ToEnum with the caller's default, so the
        /// member names are the stored values, and renaming a member changes which stored values it
        /// matches.
        /// </summary>
        en,
        fr,
        es
    }
}
