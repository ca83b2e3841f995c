using System;
using System.Collections.Generic;
using System.Linq;
using CreditHandler;
using DeviceService.Devices;
using Kiosk.Database;

namespace Kiosk.Tests
{
    /// <summary>
    /// A test of the credit handler as App builds it (Start), with the sale and the waits its
    /// tests share.
    /// </summary>
    public abstract class CreditHandlerTest : DatabaseTest
    {
        protected DeviceService.DeviceService deviceService;
        protected ConfigurationService.ConfigurationService configuration;
        protected CreditHandlerService service;

        /// <summary>
        /// The settings (Config/Configuration.xml when the test wrote one, then the database with
        /// these saved), the devices (their mocks here) and the credit handler with the client the
        /// factory picks, built and started as App does.
        /// </summary>
        protected CreditHandlerService Start(params string[] settings)
        {
            Build(settings).Start();
            return service;
        }

        /// <summary>
        /// The same, not yet started.
        /// </summary>
        protected CreditHandlerService Build(params string[] settings)
        {
            configuration = new ConfigurationService.ConfigurationService("KIOSKTEST");
            configuration.LoadFromFile("Config/Configuration.xml");
            configuration.LoadFromDB();
            for (int i = 0; i < settings.Length; i += 2)
            {
                configuration.SaveToDB(settings[i], settings[i + 1]);
            }

            deviceService = new DeviceService.DeviceService();
            deviceService.AddDevice(CastlesTerminal.Factory(configuration, deviceService));
            deviceService.AddDevice(CardReader.Factory(configuration, deviceService, null));
            deviceService.AddDevice(NayaxTerminal.Factory(configuration, deviceService));

            service = new CreditHandlerService(deviceService, configuration);
            service.SetCreditHandlerClient(CreditHandlerClient.Factory(deviceService, service, configuration));
            return service;
        }

        public override void Dispose()
        {
            service?.Stop();
            base.Dispose();
        }

        /// <summary>
        /// 2 x 2.00 taxed at 10% and 1 x 1.50 untaxed: 5.50 + 0.40 tax = 5.90.
        /// </summary>
        protected static Sale NewSale()
        {
            return new Sale
            {
                TransactionDate = DateTime.Now,
                PaymentTypeId = PaymentType.CREDIT_CARD,
                SaleItems = new List<SaleItem>
                {
                    new SaleItem { ProductCode = "W", ProductName = "Water", ScannedBarcode = "111", Price = 2.00m, Quantity = 2, TaxRate1 = 0.10m },
                    new SaleItem { ProductCode = "C", ProductName = "Chips", ScannedBarcode = "222", Price = 1.50m, Quantity = 1 }
                }
            };
        }

        protected static Transaction Row(int id)
        {
            using (var db = new EfDbContext())
            {
                return db.Transactions.Single(x => x.Id == id);
            }
        }
    }
}
