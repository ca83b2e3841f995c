/*
 * Drives the device test screen through the session and fires one event on each mock device while
 * the screen is open. It checks that each event comes back, in order, as a DeviceTestResult with
 * its device type and result values. It then closes the screen and checks that a further bill
 * insert reports nothing more.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using DeviceService.Devices;
using Kiosk.Ui.Activities;
using Xunit;

namespace Kiosk.Tests
{
    public class DeviceTestsActivityTests : SessionTest
    {
        [DatabaseFact]
        public void WhileTheTestScreenHasFocusEachDevicesTestReportsItsResult()
        {
            Start();
            // A ConcurrentQueue keeps the arrival order that the assertions on r depend on, and it
            // can be read while the TestPerformed handler is still enqueuing.
            var results = new ConcurrentQueue<DeviceTestResult>();
            var tests = Session.GetActivity<iDeviceTestsActivity>(true);
            tests.TestPerformed += (s, result) => results.Enqueue(result);
            var bills = (MockBillValidator)Devices.GetDevice<iBillValidator>();

            Scanner.OnBarcodeScanned("0123456789101");
            // An empty barcode is the failure case: it must still produce a result, carrying false
            // and the missing-data message, as checked on r[1].
            Scanner.OnBarcodeScanned(string.Empty);
            Reader.OnMagstripeScanned();
            bills.OnBillInserted("Bill", 5);
            ((MockFingerprintScanner)Devices.GetDevice<iFingerprintScanner>()).OnFingerprintScanned(new FingerprintData());
            ((MockDoorSwitch)Devices.GetDevice<iDoorSwitch>()).OnDoorOpened();
            // The door opening and the refresh each yield an iSensorBoard result, which makes
            // seven in all: two scans, the card, the bill, the fingerprint and two sensor board
            // entries.
            tests.RefreshSensorBoard();
            Assert.True(WaitFor(() => results.Count == 7));

            var r = results.ToArray();
            Assert.Equal(new[] { typeof(iBarcodeScanner), typeof(iBarcodeScanner), typeof(iCardReader), typeof(iBillValidator), typeof(iFingerprintScanner), typeof(iSensorBoard), typeof(iSensorBoard) }, r.Select(x => x.DeviceType));
            // Skip(1) leaves out the first value of Results, so only the success flag and the
            // message are compared.
            Assert.Equal(new object[] { true, "Scan Returned: 0123456789101" }, r[0].Results.Skip(1));
            Assert.Equal(new object[] { false, "Scan Missing Barcode Data" }, r[1].Results.Skip(1));
            Assert.Equal(true, r[2].Results[1]);
            Assert.Contains("Device Serial: 01234567890", (string)r[2].Results[2]);
            Assert.Contains(";405501******1111=1812", (string)r[2].Results[2]);
            Assert.Equal(new object[] { true, 5, "Successfully inserted $5.00 bill" }, r[3].Results.Skip(1));
            Assert.Equal(true, r[4].Results[1]);
            Assert.All(r.Skip(5), x => Assert.Equal("OPENED", x.Results[0]));
            // Results[1] of the refresh result is a dictionary keyed by int; key 1 holds a
            // formatted reading and key 5 an empty string.
            Assert.Equal("50°F", ((Dictionary<int, string>)r[6].Results[1])[1]);
            Assert.Equal(string.Empty, ((Dictionary<int, string>)r[6].Results[1])[5]);

            // Leaving the screen ends the tests.
            Session.Complete(tests);
            Assert.True(Session.IsIdle);
            // The handler is still attached after Complete, so an unchanged count of 7 shows that
            // the activity no longer reports device events.
            bills.OnBillInserted("Bill", 5);
            Assert.Equal(7, results.Count);
        }
    }
}
