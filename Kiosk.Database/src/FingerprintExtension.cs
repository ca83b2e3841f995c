/*
 * Looks up fingerprint records in the database, opening a new EfDbContext for each call: either
 * every row for an identity, or whether any row exists for an account. Exceptions are logged and
 * not rethrown, so callers see an empty list or false instead of an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;

namespace Kiosk.Database
{
    public static class FingerprintExtension
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public static List<Fingerprint> GetFingerprintsByIdentity(string identity)
        {
            // Starts empty so that a failed query still returns an empty list.
            List<Fingerprint> fingerprints = new List<Fingerprint>();

            try
            {
                using (EfDbContext db = new EfDbContext())
                {
                   fingerprints = db.Fingerprints.Where(fp => fp.Identity == identity).ToList();
                }

                // Several matches are only logged as a warning, and the full list is still
                // returned.
                if ( fingerprints.Count > 1 )
                {
                    logger.Warn(string.Format("GetFingerprintsByIdentity - Multiple fingerprints: ({0}) match given identity ({1})", fingerprints.Count, identity ));
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "GetFingerprintsByIdentity - an unhandled exception has occurred");
            }
            return fingerprints;
        }

        public static bool IsFingerprintRegistered(string accountId)
        {
            try
            {
                // A null or empty accountId skips the query and falls through to false.
                if ( !string.IsNullOrEmpty(accountId))
                {
                    using (EfDbContext db = new EfDbContext())
                    {
                        return db.Fingerprints.Where(x => x.AccountId == accountId).Any();
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "GetFingerprintsByIdentity - an unhandled exception has occurred");
            }
            return false;
        }
    }
}
