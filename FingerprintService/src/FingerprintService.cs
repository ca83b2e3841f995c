/*
 * Keeps an in-memory copy of every stored fingerprint row alongside its deserialized
 * DigitalPersona Fmd template, so a scanned template can be identified without querying the
 * database. Start loads both lists from the database ordered by Id, and identification maps a
 * matched template's index back to the row at the same position, so the two lists must stay equal
 * in length and order. Adding a print merges the enrollment samples, refuses a print that already
 * identifies, saves it, then appends to both lists. Removing deletes the account's rows and
 * reloads both lists, and Stop clears them. Identify, get, add and remove catch and log
 * exceptions, returning null where they return a value.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using DPUruNet;
using Kiosk.Database;
using NLog;
using Constants = DPUruNet.Constants; // Explicitly here as we use Constants over other libs
using DeviceService.Devices;
using Kiosk.Configuration;

namespace FingerprintService
{
    public interface iFingerprintService
    {
        int ComparisonThreshold { get; set; }
        Fingerprint IdentifyFingerprint(object fmd);
        Fingerprint GetAccountFingerprint(String accountId);
        Fingerprint AddAccountFingerprint(String accountId, List<FingerprintData> enrollment, String tokenData);
        void RemoveAccountFingerprint(String accountId);
        void Start();
        void Stop();
    }

    public class FingerprintService : iFingerprintService
    {
        public int ComparisonThreshold { get; set; }
        /// <summary>
        /// Parallel to localFmds: the entry at index i is the row whose FmdData produced
        /// localFmds[i].
        /// </summary>
        List<Fingerprint> localFingerprints;
        List<Fmd> localFmds;
        private Logger logger = LogManager.GetCurrentClassLogger();

        public FingerprintService()
        {
            localFingerprints = new List<Fingerprint>();
            localFmds = new List<Fmd>();
        }

        /// <summary>
        /// The match threshold is read as DP4500 reads it: text that does not parse becomes
        /// 100000, and values of zero or less become 10000.
        /// </summary>
        public FingerprintService(KioskConfiguration kioskConfiguration) : this()
        {
            if (!int.TryParse(kioskConfiguration.DP4500ComparisonThreshold, out int comparisonThreshold))
                comparisonThreshold = 100000;
            // A parsed zero or negative value such as "-5" becomes 10000, while unparseable text's
            // 100000 is positive and is kept.
            ComparisonThreshold = comparisonThreshold > 0 ? comparisonThreshold : 10000;
        }

        public Fingerprint IdentifyFingerprint(object fmd)
        {
            Fingerprint fp = null;
            try
            {
                // With no templates loaded, nothing is compared and null is returned.
                if (localFmds.Count > 0)
                {
                    // Compares view 0 of the probe against all loaded templates and asks for at
                    // most one candidate; an argument that is not an Fmd throws here and ends in
                    // the catch below, returning null.
                    var identResult = Comparison.Identify((Fmd)fmd, 0, localFmds, ComparisonThreshold, 1);
                    if (identResult.ResultCode == Constants.ResultCode.DP_SUCCESS)
                    {
                        if (identResult.Indexes.Any())
                        {
                            // Indexes[0][0] is the position of the first candidate in localFmds,
                            // used directly on localFingerprints because the lists are kept
                            // aligned.
                            fp = localFingerprints[identResult.Indexes[0][0]];
                            logger.Info($"FingerprintService Identify - Fingerprint Located @ {identResult.Indexes[0][0]}");
                        } else
                        {
                            logger.Warn($"FingerprintService Identify - Fingerprint lookup Failed");
                        }
                     }
                }
            }
            catch(Exception ex) {
                logger.Error(ex, "FingerpintService Identify - An unhandled exception has occurred");
            }
            return fp;
        }

        public void Start()
        {
            InitFmdDatabase();
        }

        public void Stop()
        {
            localFmds.Clear();
            localFingerprints.Clear();
        }

        private void InitFmdDatabase()
        {
            using (var dbContext = new EfDbContext())
            {
                // Ordering by Id gives a stable order, and localFmds is rebuilt from this same
                // list so each index pairs a row with its template.
                localFingerprints = dbContext.Fingerprints
                    .OrderBy(fp => fp.Id)
                    .ToList();

                logger.Info($"FingerprintService - Local Fingerprints database loaded, {localFingerprints.Count} Fingerprints loaded, starting Fmd Data Init");

                // Fmd's are XML converted strings, they need converted back to Fmd objects
                localFmds.Clear();
                // A row whose FmdData fails to deserialize throws out of this method; Start does
                // not catch it, so the exception reaches Start's caller.
                localFingerprints.ForEach(x => localFmds.Add(Fmd.DeserializeXml(x.FmdData)));

                logger.Info($"FingerprintService - Local Fmd dataset loaded, {localFmds.Count} Fmds extracted");
            }
        }

        public Fingerprint GetAccountFingerprint(String accountId)
        {
            Fingerprint fp = null;
            try
            {
                using (var dbContext = new EfDbContext())
                {
                    // Only the first row the query yields is returned, and the in-memory lists are
                    // not consulted or changed.
                    fp = dbContext.Fingerprints
                        .Where(x => x.AccountId == accountId)
                        .FirstOrDefault();

                    if (fp != null)
                    {
                        logger.Info($"FingerprintService GetAccountFingerprint - Local Fingerprints located for account ID {accountId}, created {fp.Created}");
                    }
                    else
                    {
                        logger.Info("FingerprintService GetAccountFingerprint - No fingerprints located for account ID " + accountId);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "FingerprintService GetAccountFingerprint - An unhandled exception has occurred");
            }
            return fp;
        }

        public Fingerprint AddAccountFingerprint(String accountId, List<FingerprintData> enrollment, String tokenData)
        {
            Fingerprint fingerprint = null;
            try
            {
                Fmd fmd = null;

                // With no samples, fmd stays null, nothing is saved and null is returned.
                if (enrollment.Any()) // is there enrollment data to process?
                {
                    // Merges all samples into one ISO enrollment template, which is both the
                    // duplicate probe and the stored value.
                    var enrollResult = Enrollment.CreateEnrollmentFmd(Constants.Formats.Fmd.ISO, enrollment.Select(x => (Fmd)x.Fmd));

                    if (enrollResult.ResultCode == Constants.ResultCode.DP_SUCCESS)
                    {
                        // On a match the existing row stays in fingerprint and is returned, so the
                        // caller receives that row although nothing new is saved.
                        fingerprint = IdentifyFingerprint(enrollResult.Data);
                        if (fingerprint == null)
                        {
                            // Not in database
                            fmd = enrollResult.Data;
                        }
                        else
                        {
                            logger.Error($"FingerprintService AddAccountFingerprint - Fingerprint Enrollment Failure:  Already exists in database");
                        }
                    }
                    else
                    {
                        logger.Error($"FingerprintService AddAccountFingerprint - Fingerprint Enrollment Failure: {enrollResult.ResultCode.ToString()}");
                    }
                }

                if (fmd != null)
                {
                    using (var dbContext = new EfDbContext())
                    {
                        // Stored as XML, the form InitFmdDatabase deserializes on the next load.
                        fingerprint = new Fingerprint { AccountId = accountId, FmdData = Fmd.SerializeXml(fmd), TokenData = tokenData, Created = DateTime.UtcNow, LastAccessed = DateTime.UtcNow };
                        dbContext.Fingerprints.Add(fingerprint);
                        // The lists are appended only after SaveChanges succeeds, and both
                        // together, so a failed save leaves them untouched and indexes stay
                        // paired.
                        dbContext.SaveChanges();

                        // Update locals
                        localFingerprints.Add(fingerprint);
                        localFmds.Add(fmd);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "FingerprintService AddAccountFingerprint - An unhandled exception has occurred");
            }
            return fingerprint;
        }

        public void RemoveAccountFingerprint(String accountId)
        {
            try
            {
                using (var dbContext = new EfDbContext())
                {
                    List<Fingerprint> list = dbContext.Fingerprints
                        .Where(fp => fp.AccountId == accountId)
                        .ToList();
 
                    logger.Info($"FingerprintService RemoveAccountFingerprint - Removing {list.Count()} fingerprints attached to this accountId {accountId}");

                    // With no matching rows this removes nothing, yet the lists are still
                    // reloaded.
                    dbContext.Fingerprints.RemoveRange(list);
                    dbContext.SaveChanges();

                    // The removed rows may sit anywhere in the lists, so a full reload rebuilds
                    // both in Id order rather than deleting entries one by one and risking
                    // misaligned indexes.
                    InitFmdDatabase(); // Must Reload
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "FingerprintService AddAccountFingerprint - An unhandled exception has occurred");
            }
            return;
        }
    }
}
