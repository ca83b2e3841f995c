using System;
using System.Linq;
using Kiosk.Database;
using NLog;

namespace MiddlewareService
{
    /// <summary>
    /// The class name is spelled as MiddlewareService calls it.
    /// </summary>
    public static class MiddlewareServceExtension
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The latest time bills were stamped as collected, or DateTime.MinValue when none ever
        /// were or the database cannot be read.
        /// </summary>
        public static DateTime GetLastCollection()
        {
            DateTime retVal = DateTime.MinValue;
            try
            {
                using (var db = new EfDbContext())
                {
                    retVal = db.Bills.Max(b => b.CollectionDate) ?? DateTime.MinValue;
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "Middleware Service GetLastCollection - An unhandled error has occurred");
            }
            return retVal;
        }
    }
}
