using Kiosk.Database;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace CreditHandler.Helpers
{
    public static class BalanceExtensions
    {
        /// <summary>
        /// The local balance row as the account info a transaction carries; its JSON attributes
        /// become the dictionary (empty when the row has none).
        /// </summary>
        public static AccountInfo ToAccountInfo(this Balance balance)
        {
            return new AccountInfo
            {
                AccountId = balance.AccountId,
                Balance = balance.Amount,
                Attributes = string.IsNullOrEmpty(balance.Attributes) ? new Dictionary<string, string>() : JsonConvert.DeserializeObject<Dictionary<string, string>>(balance.Attributes)
            };
        }
    }
}
