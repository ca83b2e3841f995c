/*
 * Builds a configuration with cash checkout allowed and a mock bill validator, starts both devices
 * and the UCB monitor in cash mode, then feeds two mock bills into the credit and checks how a
 * checkout adjustment and two sales change the balance.
 */
using DeviceService.Devices;
using Kiosk.Configuration;
using Xunit;

namespace Kiosk.Tests
{
    public class UCBMonitorTests
    {
        [Fact]
        public void InCashModeBillsAddCreditThatCheckoutAdjustsAndSalesSpend()
        {
            var configuration = new ConfigurationService.ConfigurationService("KIOSKTEST");
            configuration.UpsertSetting("CreditHandler.AllowCashCheckout", "True");
            configuration.UpsertSetting("Devices.BillValidatorReader", "mock");
            configuration.LoadConfigProperties();
            var deviceService = new DeviceService.DeviceService();
            deviceService.AddDevice(BillValidator.Factory(configuration, deviceService));
            deviceService.AddDevice(UCB.Factory(configuration, deviceService));
            deviceService.StartAll();
            // As App builds and starts it, in cash mode when cash checkout is allowed.
            var ucb = new UCBMonitorService.UCBMonitorService(deviceService, configuration.CreditHandlerAllowCashCheckout);
            ucb.Start();
            Assert.Equal("Cash Mode", ucb.Revision);

            // CashCheckoutActivity adds each accepted bill to the credit.
            var billValidator = (MockBillValidator)deviceService.GetDevice<iBillValidator>();
            // The cast holds only because the reader setting above is mock; the handler stands in
            // for the activity's wiring.
            billValidator.BillInserted += (s, e) => ucb.AddCredit(e.Denomination);
            billValidator.OnBillInserted("Bill", 5);
            billValidator.OnBillInserted("Bill", 10);
            Assert.Equal(15M, ucb.Credit);

            // Checkout of 13.50 leaves the change as credit, which a sale then spends.
            Assert.True(ucb.AdjustCredit(ucb.Credit - 13.50M));
            Assert.Equal(1.50M, ucb.Credit);
            Assert.True(ucb.Sell(1.25M));
            // After the 1.25 sale only 0.25 remains, so this sale fails and the credit stays 0.25.
            Assert.False(ucb.Sell(1.00M));
            Assert.Equal(0.25M, ucb.Credit);

            ucb.Stop();
            deviceService.StopAll();
        }
    }
}
