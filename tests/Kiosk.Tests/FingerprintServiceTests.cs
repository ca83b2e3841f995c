/*
 * Exercises FingerprintService directly with a mock scanner. The first test enrols captures for an
 * account, refuses the same finger for a second account, identifies scans, loads stored prints on
 * Start and removes a print. The second test checks that an empty or mixed-finger enrolment stores
 * nothing, and that Stop clears what IdentifyFingerprint can match while the row stays in the
 * database.
 */
using System.Collections.Generic;
using System.Linq;
using DeviceService.Devices;
using DPUruNet;
using Kiosk.Database;
using Xunit;

namespace Kiosk.Tests
{
    public class FingerprintServiceTests : DatabaseTest
    {
        /// <summary>
        /// A print as the scanner gives it: the stand-in SDK's Fmd is its XML text.
        /// </summary>
        private static FingerprintData Print(string finger)
        {
            // Equal finger names give matching Fmds, so identification and the duplicate check can
            // be driven by plain strings.
            return new FingerprintData { Fmd = Fmd.DeserializeXml($"<Fmd>{finger}</Fmd>") };
        }

        /// <summary>
        /// Counts rows in a fresh context, so it reflects what the service saved rather than the
        /// service's in-memory prints.
        /// </summary>
        private static int StoredPrints()
        {
            using (var db = new EfDbContext())
            {
                return db.Fingerprints.Count();
            }
        }

        [DatabaseFact]
        public void APrintIsEnrolledOnceIdentifiedWhenScannedAndRemoved()
        {
            var configuration = new ConfigurationService.ConfigurationService("KIOSKTEST");
            configuration.LoadFromDB();
            var deviceService = new DeviceService.DeviceService();
            deviceService.AddDevice(FingerprintScanner.Factory(configuration, deviceService));
            var fingerprints = new FingerprintService.FingerprintService(configuration);
            fingerprints.Start();
            // As the activities identify each scanned print.
            Fingerprint identified = null;
            var scanner = (MockFingerprintScanner)deviceService.GetDevice<iFingerprintScanner>();
            // identified is overwritten on every scan, so a null after a scan means that scan
            // matched nothing.
            scanner.FingerprintScanned += (s, e) => identified = fingerprints.IdentifyFingerprint(e.Fmd);

            // Three captures of the same finger make one enrolment, which is returned with its
            // account id.
            Fingerprint enrolled = fingerprints.AddAccountFingerprint("A1", new List<FingerprintData> { Print("thumb"), Print("thumb"), Print("thumb") }, "token-1");
            Assert.Equal("A1", enrolled.AccountId);
            Assert.Equal("token-1", fingerprints.GetAccountFingerprint("A1").TokenData);
            // The same finger for another account gives back the account that holds it.
            Assert.Equal("A1", fingerprints.AddAccountFingerprint("A2", new List<FingerprintData> { Print("thumb") }, "token-2").AccountId);
            // The refused account gets no stored print.
            Assert.Null(fingerprints.GetAccountFingerprint("A2"));

            scanner.OnFingerprintScanned(Print("thumb"));
            Assert.Equal(enrolled.Id, identified.Id);
            scanner.OnFingerprintScanned(Print("index"));
            Assert.Null(identified);

            // A service started later loads the stored prints then.
            var restarted = new FingerprintService.FingerprintService(configuration);
            // Before Start the new service has loaded nothing, so even the enrolled thumb is not
            // found.
            Assert.Null(restarted.IdentifyFingerprint(Print("thumb").Fmd));
            restarted.Start();
            Assert.Equal("A1", restarted.IdentifyFingerprint(Print("thumb").Fmd).AccountId);

            // Removal deletes the row and also drops the print from the running service's matches.
            fingerprints.RemoveAccountFingerprint("A1");
            Assert.Equal(0, StoredPrints());
            scanner.OnFingerprintScanned(Print("thumb"));
            Assert.Null(identified);
        }

        [DatabaseFact]
        public void AFailedEnrolmentSavesNothingAndStopEmptiesTheCache()
        {
            var fingerprints = new FingerprintService.FingerprintService(new Kiosk.Configuration.KioskConfiguration());
            fingerprints.Start();

            // An empty capture list returns null rather than throwing.
            Assert.Null(fingerprints.AddAccountFingerprint("A1", new List<FingerprintData>(), "token"));
            // Captures of different fingers do not make one enrolment.
            Assert.Null(fingerprints.AddAccountFingerprint("A1", new List<FingerprintData> { Print("thumb"), Print("index") }, "token"));
            Assert.Equal(0, StoredPrints());

            Assert.NotNull(fingerprints.AddAccountFingerprint("A1", new List<FingerprintData> { Print("thumb") }, "token"));
            // Stop empties only the in-memory prints; the stored row remains, as StoredPrints
            // shows.
            fingerprints.Stop();
            Assert.Null(fingerprints.IdentifyFingerprint(Print("thumb").Fmd));
            Assert.Equal(1, StoredPrints());
        }
    }
}
