/*
 * Builds the services, devices and activities that a session test needs in SessionTest.Start, and
 * tears them down in Dispose. SessionTests then drives the session by calling its timer handlers
 * and input hook directly rather than waiting on real timers. Settings are saved to the database
 * before any service is constructed. Devices are added and started before the credit handler
 * client is built from them. The activities are registered before Session.Start, and the screens'
 * messages and alerts are collected in two queues. The tests count ticks to show when the
 * countdown warns, times out and resets, and when the idle screen saver fires.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using CreditHandler;
using DeviceService;
using DeviceService.Devices;
using Kiosk.Database;
using Kiosk.Ui.Activities;
using SessionService;
using Xunit;

namespace Kiosk.Tests
{
    /// <summary>
    /// The session and its activities built and started as App.InitServices and StartServices
    /// build them: settings from the database, the devices (their mocks here), the client the
    /// factory picks, and the activities registered in App's order.
    /// </summary>
    public abstract class SessionTest : DatabaseTest
    {
        /// <summary>
        /// Set by Start. Dispose null-checks each one, so a test that fails before Start can still
        /// tear down.
        /// </summary>
        protected ConfigurationService.ConfigurationService Configuration;
        protected DeviceService.DeviceService Devices;
        protected FingerprintService.FingerprintService Fingerprints;
        protected CreditHandlerService CreditHandler;
        protected ShoppingCartService.ShoppingCartService Cart;
        protected UCBMonitorService.UCBMonitorService Ucb;
        protected UdpMessageService.UdpMessageService Udp;
        protected SessionService.SessionService Session;

        /// <summary>
        /// What the screens hear: the session's activity messages and its alerts.
        /// </summary>
        protected readonly ConcurrentQueue<string> Detected = new ConcurrentQueue<string>();
        /// <summary>
        /// Alerts raised by the session, in the order they arrive.
        /// </summary>
        protected readonly ConcurrentQueue<ActivityAlert> Alerts = new ConcurrentQueue<ActivityAlert>();

        protected void Start(params string[] settings)
        {
            Start(null, settings);
        }

        /// <summary>
        /// A firstDevice is added before App's own, so GetDevice finds it in their place.
        /// </summary>
        protected void Start(iDevice firstDevice, params string[] settings)
        {
            // Binding a UdpClient to port 0 lets the system pick a free port. Its number is read
            // and the client is disposed, leaving that port for the UDP service.
            int port;
            using (var probe = new UdpClient(0))
            {
                port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            }
            Configuration = new ConfigurationService.ConfigurationService("KIOSKTEST");
            Configuration.LoadFromDB();
            // Sales are broadcast on the loopback subnet, on a port of this test's own.
            settings = new[] { "UdpMessage.Port", port.ToString(), "UdpMessage.SubnetAddress", "127.255.255.255" }.Concat(settings).ToArray();
            // Settings are saved in pairs, so an odd-length array throws on settings[i + 1]. The
            // UDP defaults are saved first, so a caller passing the same names saves them
            // afterwards.
            for (int i = 0; i < settings.Length; i += 2)
            {
                Configuration.SaveToDB(settings[i], settings[i + 1]);
            }

            Devices = new DeviceService.DeviceService();
            Fingerprints = new FingerprintService.FingerprintService(Configuration);
            CreditHandler = new CreditHandlerService(Devices, Configuration);
            Cart = new ShoppingCartService.ShoppingCartService(Configuration);
            // The cash checkout flag is read once at construction, which is why the settings are
            // saved before this point.
            Ucb = new UCBMonitorService.UCBMonitorService(Devices, Configuration.CreditHandlerAllowCashCheckout);
            Udp = new UdpMessageService.UdpMessageService(Configuration);

            Session = new SessionService.SessionService(Configuration);
            Session.AddActivity(new CheckoutActivity(Session, Devices, CreditHandler, Fingerprints, Cart, Udp, Configuration));
            Session.AddActivity(new DeviceTestsActivity(Session, Devices));
            var idleActivity = new IdleActivity(Session, Devices, CreditHandler, Cart);
            Session.AddActivity(idleActivity);
            // The idle activity is both registered and made the session's IdleActivity, which
            // completed activities fall back to.
            Session.IdleActivity = idleActivity;
            Session.AddActivity(new OperatorMenuActivity());
            Session.AddActivity(new ShoppingActivity(Session, Devices, CreditHandler, Fingerprints, Cart));
            Session.AddActivity(new StoredValueActivity(Session, Devices, CreditHandler, Fingerprints));
            Session.AddActivity(new StoredValueCashReloadActivity(Session, Devices, CreditHandler));
            Session.AddActivity(new StoredValueCreditReloadActivity(Session, Devices, CreditHandler));
            Session.AddActivity(new StoredValueRedeemPromoActivity(Session, CreditHandler, Devices));
            Session.AddActivity(new StoredValueFingerprintRegistrationActivity(Session, Devices, CreditHandler, Fingerprints));
            Session.AddActivity(new SVCRegistrationActivity(Session, Devices, CreditHandler));
            Session.AddActivity(new FingerprintActivity(Session, Devices, Fingerprints));
            Session.AddActivity(new CashCheckoutActivity(Session, Devices, CreditHandler, Cart, Ucb, Configuration));
            Session.SessionActivityDetected += (s, message) => Detected.Enqueue(message);
            Session.SessionActivityAlert += (s, alert) => Alerts.Enqueue(alert);

            if (firstDevice != null)
            {
                // Added ahead of every factory device, so GetDevice returns it for any interface
                // it implements.
                Devices.AddDevice(firstDevice);
            }
            Devices.AddDevice(BarcodeScanner.Factory(Configuration, Devices));
            Devices.AddDevice(BillValidator.Factory(Configuration, Devices));
            Devices.AddDevice(Camera.Factory(Configuration, Devices));
            Devices.AddDevice(CastlesTerminal.Factory(Configuration, Devices));
            Devices.AddDevice(FingerprintScanner.Factory(Configuration, Devices));
            Devices.AddDevice(CardReader.Factory(Configuration, Devices, null));
            Devices.AddDevice(NayaxTerminal.Factory(Configuration, Devices));
            Devices.AddDevice(RfidReader.Factory(Configuration, Devices));
            Devices.AddDevice(SensorBoard.Factory(Configuration, Devices));
            Devices.AddDevice(DoorSwitch.Factory(Configuration, Devices));
            Devices.AddDevice(UCB.Factory(Configuration, Devices));
            // Devices are started before the client factory runs, since the factory receives the
            // device service.
            Devices.StartAll();
            // App does not start it yet (its stored prints would never load).
            Fingerprints.Start();
            // The factory picks the client from CreditHandler.Client, among the saved settings.
            CreditHandler.SetCreditHandlerClient(CreditHandlerClient.Factory(Devices, CreditHandler, Configuration));
            CreditHandler.Start();
            Session.Start();
            Cart.Start();
            Ucb.Start();
            Udp.Start();
        }

        public override void Dispose()
        {
            // The session stops first and the devices last, before the base class's teardown.
            Session?.Stop();
            CreditHandler?.Stop();
            Ucb?.Stop();
            Udp?.Stop();
            Devices?.StopAll();
            base.Dispose();
        }

        /// <summary>
        /// Casting to the mock types assumes the factories built mocks in this test setup.
        /// </summary>
        protected MockBarcodeScanner Scanner => (MockBarcodeScanner)Devices.GetDevice<iBarcodeScanner>();
        protected MockMagneticStripeReader Reader => (MockMagneticStripeReader)Devices.GetDevice<iCardReader>();

        protected static Product AddProduct(string code, string name, decimal price, string barcodes, bool tempLock = false, decimal taxRate1 = 0, decimal taxRate2 = 0)
        {
            using (var db = new EfDbContext())
            {
                // Barcodes is a plain string; the tests store "111" here and scan "111" to add the
                // product.
                var product = new Product { Code = code, Name = name, Price = price, Barcodes = barcodes, TempLock = tempLock, TaxRate1 = taxRate1, TaxRate2 = taxRate2 };
                db.Products.Add(product);
                db.SaveChanges();
                return product;
            }
        }

        protected T Focused<T>() where T : iSessionActivity
        {
            // Passing false looks the activity up without giving it focus, so this only checks
            // focus.
            var activity = Session.GetActivity<T>(false);
            Assert.True(activity.IsFocused, typeof(T).Name + " has no focus");
            return activity;
        }
    }

    public class SessionTests : SessionTest
    {
        [DatabaseFact]
        public void TheCountdownFromSessionTimeoutWarnsAtTenSecondsIsResetByInputAndAtZeroResetsTheActivitiesToIdle()
        {
            AddProduct("W", "Water", 2.00m, "111");
            Start("SessionTimeout", "40");
            int warnings = 0, timeouts = 0;
            Session.SessionTimeoutWarning += (s, e) => warnings++;
            Session.SessionTimeout += (s, e) => timeouts++;

            Scanner.OnBarcodeScanned("111");
            Focused<iShoppingActivity>();
            // The counter starts from the SessionTimeout setting, 40.
            Assert.Equal(40, Session.CurrentSessionCounter);
            // 29 ticks take the counter from 40 to 11 with no warning yet.
            while (Session.CurrentSessionCounter > 11)
            {
                Session.SessionTimerElapsed(null, EventArgs.Empty);
            }
            Assert.Equal(0, warnings);
            // The tick from 11 to 10 raises the warning.
            Session.SessionTimerElapsed(null, EventArgs.Empty);
            Assert.Equal(1, warnings);

            // Input (a touch, as the main window reports it) starts the countdown again.
            Session.ActivityDetected(this, "PreviewMouseDown");
            Assert.Equal(40, Session.CurrentSessionCounter);
            // After the reset, the countdown runs from 40 down to 1, passing 10 again.
            while (Session.CurrentSessionCounter > 1)
            {
                Session.SessionTimerElapsed(null, EventArgs.Empty);
            }
            Assert.Equal(0, timeouts);
            // The tick that reaches 0 raises the timeout.
            Session.SessionTimerElapsed(null, EventArgs.Empty);

            Assert.Equal(1, timeouts);
            // The second warning came from the second pass through 10.
            Assert.Equal(2, warnings);
            Assert.True(Session.IsIdle);
            Assert.True(Session.GetActivity<iShoppingActivity>(false).IsCompleted);
            // The timeout completed shopping and emptied the cart.
            Assert.Empty(Cart.GetShoppingCart());
        }

        [DatabaseFact]
        public void OnlyWhileIdleNoInputForScreenSaverTimeoutRaisesSessionIdleTimeout()
        {
            AddProduct("W", "Water", 2.00m, "111");
            Start("ScreenSaverTimeout", "5");
            int idleTimeouts = 0;
            Session.SessionIdleTimeout += (s, e) => idleTimeouts++;

            Assert.True(Session.IsIdle);
            // Four ticks stay under ScreenSaverTimeout 5.
            for (int i = 0; i < 4; i++)
            {
                Session.IdleTimerElapsed(null, EventArgs.Empty);
            }
            // Input restarts the idle count, so the four earlier ticks no longer count.
            Session.ActivityDetected(this, "PreviewMouseDown");
            for (int i = 0; i < 4; i++)
            {
                Session.IdleTimerElapsed(null, EventArgs.Empty);
            }
            Assert.Equal(0, idleTimeouts);
            // The fifth tick since the input reaches 5 and fires.
            Session.IdleTimerElapsed(null, EventArgs.Empty);
            Assert.Equal(1, idleTimeouts);

            // Shopping is not idle: the screen saver waits.
            Scanner.OnBarcodeScanned("111");
            // Ten ticks while shopping raise no further idle timeouts.
            for (int i = 0; i < 10; i++)
            {
                Session.IdleTimerElapsed(null, EventArgs.Empty);
            }
            Assert.Equal(1, idleTimeouts);
        }

        [DatabaseFact]
        public void CompletingAnActivityFocusesTheFirstUnfinishedOneElseTheIdleOne()
        {
            AddProduct("W", "Water", 2.00m, "111");
            // Below the 30-second floor.
            Start("SessionTimeout", "10");

            Scanner.OnBarcodeScanned("111");
            // The 10 setting is raised to the 30-second floor.
            Assert.Equal(30, Session.CurrentSessionCounter);
            // The checkout screen takes focus; a card read error there completes it.
            Session.GetActivity<iCheckoutActivity>(true);
            // The read error completes checkout, and focus returns to shopping, the first activity
            // not yet finished.
            Reader.OnCardReadError();
            Focused<iShoppingActivity>();
            // The cart still holds the scanned item.
            Assert.Single(Cart.GetShoppingCart());

            Session.Complete(Session.GetActivity<iShoppingActivity>(false));
            Assert.True(Session.IsIdle);
            // With shopping completed, the session is idle and the cart is emptied.
            Assert.Empty(Cart.GetShoppingCart());

            // The operator menu (the door opened) has no countdown; closing it goes back to idle.
            Session.Complete(Session.GetActivity<iOperatorMenuActivity>(true));
            Assert.True(Session.IsIdle);
        }
    }
}
