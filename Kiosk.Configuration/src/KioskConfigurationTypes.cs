/*
 * Named choices for the kiosk's configuration: which credit handler runs, which model of each
 * attached device is fitted, the screen theme, and the tiered pricing mode and fee type. Every
 * device enum starts with None, and all but the magnetic stripe reader also offer a mock value.
 * temperatureMonitorType holds the limits of one temperature probe.
 */
namespace Kiosk.Configuration
{
    public enum creditHandlerClientTypes
    {
        Demo,
        Heartland,
        Lynk,
        Nayax,
        Castles,
        USAT,
        USATMoneris
    }

    public enum barcodeScannerTypes
    {
        None,
        Newland,
        Motorola,
        Jadak,
        mock
    }

    public enum billValidatorTypes
    {
        None,
        AE2812U5M,
        mock
    }

    public enum castlesTerminalTypes
    {
        None,
        UPT1000,
        mock
    }

    public enum doorSwitchTypes
    {
        None,
        VE1015234DoorSwitch,
        MockDoorSwitch
    }

    public enum fingerprintScannerTypes
    {
        None,
        DP4500,
        Digital_Persona_U_are_U_4500,
        MockScanner
    }

    public enum magneticStripeReaderTypes
    {
        None,
        Dynascan,
        HeartlandE3,
        Ingenico
    }

    public enum nayaxTerminalTypes
    {
        None,
        VPOS,
        Mock
    }

    public enum sensorBoardTypes
    {
        None,
        VE1015234,
        Mock
    }

    public enum themeTypes
    {
        Default,
        SolroVio,
        CybeNor,
        TalveNo,
        Legacy
    }

    public enum tieredPricingTypes
    {
        None,
        tiered,
        cashDiscount
    }

    public enum tieredPricingFeeTypes
    {
        Fixed,
        percentage
    }

    public class temperatureMonitorType
    {
        public string Id { get; set; }
        /// <summary>
        /// Comma-separated product areas that the probe watches.
        /// </summary>
        public string Areas { get; set; }
        /// <summary>
        /// The temperature limit that the Shutdown minutes are measured against.
        /// </summary>
        public decimal Max { get; set; }
        public decimal Offset { get; set; }
        /// <summary>
        /// Minutes over Max before the products of the Areas are locked.
        /// </summary>
        public byte Shutdown { get; set; }
    }
}
