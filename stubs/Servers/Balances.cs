// Part of the payment stand-ins (PorticoApi, LynxApi): the balances a gateway holds, each under
// its card's key (track data or card number), set and read by the tests while the server works.
using System.Collections.Generic;

namespace KioskServers
{
    public class Balances
    {
        private readonly Dictionary<string, decimal> balances = new Dictionary<string, decimal>();

        /// <summary>
        /// The card's balance; null when the card is not held (setting null drops it).
        /// </summary>
        public decimal? this[string key]
        {
            get { lock (balances) { return key != null && balances.TryGetValue(key, out decimal balance) ? balance : (decimal?)null; } }
            set
            {
                lock (balances)
                {
                    if (value == null)
                    {
                        balances.Remove(key);
                    }
                    else
                    {
                        balances[key] = value.Value;
                    }
                }
            }
        }
    }
}
