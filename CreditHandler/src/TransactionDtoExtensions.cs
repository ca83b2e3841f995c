/*
 * Extension methods that carry a TransactionDto to and from its database row, price its sale and
 * find the stored-value card it pays with. The usual write path is NewAttempt, which marks the
 * transaction PROCESSING and saves it so it gets a row Id, followed by a final SaveToDb once a
 * completed status is set. On that final save the card swipes, barcode and token are blanked in
 * the row, while the in-memory object keeps them. LoadFromDb reverses the mapping by turning the
 * XML and JSON columns back into objects and parsing the enum names. ApplyTieredPricing adds
 * per-item fees or discounts and relies on GetSaleTotal to rewrite the sale's totals from its
 * items.
 */
using ConfigurationService;
using DeviceService.Devices;
using Kiosk.Configuration;
using Kiosk.Database;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace CreditHandler
{
    public static class TransactionDtoExtensions
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Created once and reused by every save and load: xs maps a Sale to and from XML, and xcs
        /// maps a list of CardData.
        /// </summary>
        private static XmlSerializer xs = new XmlSerializer(typeof(Sale));
        private static XmlSerializer xcs = new XmlSerializer(typeof(List<CardData>));

        #region TransactionDto Extensions

        /// <summary>
        /// The transaction argument is ignored. DateTime.Now is wrapped with the local offset, so
        /// the result is the current Unix time in seconds, the same value UTC now would give.
        /// </summary>
        public static long GenerateTimestamp(this TransactionDto transaction)
        {
            return new DateTimeOffset(DateTime.Now).ToUnixTimeSeconds();
        }

        /// <summary>
        /// Builds all column values first and opens the context only for the upsert, which matches
        /// on Id. Exceptions from serialization or the database are not caught here and reach the
        /// caller.
        /// </summary>
        public static bool SaveToDb(this TransactionDto transaction)
        {
            bool response = false;
            StringWriter writer = new StringWriter();

            XmlWriterSettings settings = new XmlWriterSettings();
            // Without a declaration, the stored XML holds only the element itself.
            settings.OmitXmlDeclaration = true;

            using (XmlWriter w = XmlWriter.Create(writer, settings))
            {
                xs.Serialize(w, transaction.Sale);
            }

            string saleData = writer.ToString();

            string accountInfo = string.Empty;
            // A null StoredValueInfo is stored as an empty string rather than as JSON null.
            if (transaction.StoredValueInfo != null)
            {
                accountInfo = (JsonConvert.SerializeObject(transaction.StoredValueInfo));
            }

            writer = new StringWriter();

            using (XmlWriter w = XmlWriter.Create(writer, settings))
            {
                // ToList throws if CardSwipes is null, so the empty list the constructor creates
                // has to stay non-null.
                xcs.Serialize(w, transaction.CardSwipes.ToList<CardData>());
            }

            string cardSwipe = writer.ToString();
            string barcode = transaction.Barcode;
            string token = transaction.Token;

            List<CreditHandlerTransactionStatus> completedStatuses = new List<CreditHandlerTransactionStatus>()
            {
                CreditHandlerTransactionStatus.SUCCESS, CreditHandlerTransactionStatus.FAILURE, CreditHandlerTransactionStatus.CLOSEBATCH
            };

            // Once the status is SUCCESS, FAILURE or CLOSEBATCH, the row gets an empty swipe list
            // and a marker in place of any non-empty barcode or token. PROCESSING and every other
            // status keep the raw values, so a save from NewAttempt stores them as they are.
            if (completedStatuses.Contains(transaction.Status))
            {
                writer = new StringWriter();
                using (XmlWriter w = XmlWriter.Create(writer, settings))
                {
                    xcs.Serialize(w, new List<CardData>());
                }

                cardSwipe = writer.ToString();

                if (!string.IsNullOrEmpty(barcode))
                {
                    barcode = "***REDACTED***";
                }

                if (!string.IsNullOrEmpty(token))
                {
                    token = "***REDACTED***";
                }
            }

            using (EfDbContext db = new EfDbContext())
            {
                // Rows are matched by Id only. A new DTO with Id 0 finds none and is added, and
                // the key EF assigns on SaveChanges is copied back below so the next save updates
                // the row instead of inserting again.
                var cTransaction = db.Transactions.Where(x => x.Id == transaction.Id).FirstOrDefault();
                if (cTransaction == null)
                {
                    cTransaction = new Kiosk.Database.Transaction();
                    db.Transactions.Add(cTransaction);
                }

                cTransaction.TransactionId = transaction.TransactionId;
                cTransaction.TransactionId2 = transaction.TransactionId2;
                cTransaction.NumberOfAttempts = transaction.NumberOfAttempts;
                cTransaction.ReloadAmount = transaction.ReloadAmount;
                cTransaction.ReloadTransactionId = transaction.ReloadTransactionId;
                cTransaction.TransactionDate = transaction.TransactionDate;
                // Enums are stored by member name. On load, a name that no longer matches a member
                // falls back to the property's default.
                cTransaction.TransactionMethod = transaction.TransactionMethod.ToString();
                cTransaction.TransactionType = transaction.TransactionType.ToString();
                cTransaction.Status = transaction.Status.ToString();
                cTransaction.SaleData = saleData;
                cTransaction.CardSwipeData = cardSwipe;
                cTransaction.StoredValueInfo = accountInfo;
                cTransaction.Barcode = barcode;
                cTransaction.Token = token;
                cTransaction.TransactionId = transaction.TransactionId;
                cTransaction.TransactionData = transaction.TransactionData;
                cTransaction.TransactionResult = transaction.TransactionResult;
                cTransaction.Offline = transaction.Offline;
                cTransaction.InsufficientFunds = transaction.InsufficientFunds;
                cTransaction.LastAttempt = transaction.LastAttempt;
                db.SaveChanges();

                if (transaction.Id != cTransaction.Id)
                {
                    transaction.Id = cTransaction.Id;
                }
            }

            return response;
        }

        /// <summary>
        /// Scalar fields are copied first, so an exception later in deserialization still returns a
        /// partly filled DTO. The result is null only when building the object itself fails.
        /// </summary>
        public static TransactionDto LoadFromDb(this Kiosk.Database.Transaction transaction)
        {
            TransactionDto transactionDto = null;

            try
            {
                transactionDto = new TransactionDto()
                {
                    Id = transaction.Id,
                    Barcode = transaction.Barcode,
                    NumberOfAttempts = transaction.NumberOfAttempts,
                    ReloadAmount = transaction.ReloadAmount,
                    Token = transaction.Token,
                    TransactionId = transaction.TransactionId,
                    TransactionId2 = transaction.TransactionId2,
                    Offline = transaction.Offline,
                    ReloadTransactionId = transaction.ReloadTransactionId,
                    TransactionDate = transaction.TransactionDate,
                    TransactionData = transaction.TransactionData,
                    TransactionResult = transaction.TransactionResult,
                    InsufficientFunds = transaction.InsufficientFunds,
                    LastAttempt = transaction.LastAttempt
                };

                // SaleData and CardSwipeData must hold XML in the form SaveToDb writes. A null or
                // malformed column throws, and the catch below logs it.
                using (XmlReader q = XmlReader.Create(new StringReader(transaction.SaleData)))
                {
                    transactionDto.Sale = (Sale)xs.Deserialize(q);
                }

                using (XmlReader q = XmlReader.Create(new StringReader(transaction.CardSwipeData)))
                {
                    transactionDto.CardSwipes = (List<CardData>)xcs.Deserialize(q);
                }

                transactionDto.StoredValueInfo = JsonConvert.DeserializeObject<AccountInfo>(transaction.StoredValueInfo);

                // A name that cannot be parsed is logged and leaves that property at its default,
                // and loading goes on.
                if (Enum.TryParse(transaction.TransactionType, out TransactionType transType))
                {
                    transactionDto.TransactionType = transType;
                }
                else
                {
                    logger.Error($"Cannot successfully parse TransactionStatus from DB Transaction");
                }

                // TryParse overwrites the SUBMITTED starting value either way. On failure, the
                // DTO's Status is simply not assigned.
                CreditHandlerTransactionStatus status = CreditHandlerTransactionStatus.SUBMITTED;
                if (Enum.TryParse(transaction.Status, out status))
                {
                    transactionDto.Status = status;
                }
                else
                {
                    logger.Error($"Cannot successfully parse TransactionStatus from DB Transaction");
                }

                if (Enum.TryParse(transaction.TransactionMethod, out TransactionMethod method))
                {
                    transactionDto.TransactionMethod = method;
                }
                else
                {
                    logger.Error($"Cannot successfully parse TransactionMethod from DB Transaction");
                }
            }
            catch (Exception e)
            {
                logger.Error(e, $"An unhandled exception has occurred while Loading Transaction from DB");
            }

            return transactionDto;
        }

        /// <summary>
        /// Converts each row in order and drops any that come back null. The catch guards the loop
        /// itself, so rows already converted are kept if it throws.
        /// </summary>
        public static List<TransactionDto> LoadFromDb(this List<Kiosk.Database.Transaction> transactions)
        {
            List<TransactionDto> transactionDtos = new List<TransactionDto>();

            try
            {
                foreach (var transaction in transactions)
                {
                    TransactionDto transactionDto = transaction.LoadFromDb();
                    if (transactionDto != null)
                    {
                        transactionDtos.Add(transactionDto);
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e, $"An unhandled exception has occurred while Loading Transactions from DB");
            }

            return transactionDtos;
        }

        /// <summary>
        /// Errors are logged and swallowed, so a failed sale save does not stop the caller from
        /// setting the status and saving the transaction.
        /// </summary>
        public static void SaveSalesToDB(this TransactionDto transaction)
        {
            try
            {
                using (EfDbContext db = new EfDbContext())
                {
                    if (transaction.Sale != null)
                    {
                        // The Sale row carries the provider transaction ID, so it is restamped
                        // whenever the DTO's TransactionId differs.
                        if (transaction.Sale.TransactionId != transaction.TransactionId)
                        {
                            transaction.Sale.TransactionId = transaction.TransactionId;
                        }

                        // Setting the entry state explicitly writes the whole object: Id 0 inserts
                        // a new row, and any other Id updates the existing row's mapped columns.
                        db.Entry(transaction.Sale).State = transaction.Sale.Id == 0 ? System.Data.Entity.EntityState.Added : System.Data.Entity.EntityState.Modified;
                        db.SaveChanges();
                        logger.Info($"SaveSalesToDB - SaleID#: {transaction.Sale.Id} TransID#: {transaction.TransactionId} saved to DB");
                    }
                    else
                    {
                        logger.Warn($"SaveSalesToDB - TransID#: {transaction.TransactionId} does not have a Sales record entered to save");
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e, $"SaveSalesToDB - An unhandled exception has occurred");
            }
        }

        public static void SaveReloadToDB(this TransactionDto transaction)
        {
            try
            {
                using (EfDbContext db = new EfDbContext())
                {
                    // Keyed by the provider TransactionId, so a second call with the same ID only
                    // logs a warning and leaves the first row unchanged.
                    var reloadRecord = db.Reloads.Where(r => r.TransactionId == transaction.TransactionId).FirstOrDefault();
                    if (reloadRecord == null)
                    {
                        // Only TransactionMethod CASH counts as cash; every other method,
                        // including TOKEN and BARCODE, is recorded as CREDIT_CARD.
                        reloadRecord = new Reload()
                        {
                            TransactionId = transaction.TransactionId,
                            TransactionDate = transaction.TransactionDate,
                            ReloadAmount = transaction.ReloadAmount,
                            PaymentTypeId = transaction.TransactionMethod == TransactionMethod.CASH ? PaymentType.CASH : PaymentType.CREDIT_CARD,
                        };

                        if (reloadRecord.PaymentTypeId == PaymentType.CREDIT_CARD)
                        {
                            // Looks up the paying transaction by its local row Id. The reload
                            // stores that row's provider TransactionId, or its status text when
                            // that ID is null, and nothing when no row matches.
                            var paymentRecord = db.Transactions.Where(x => x.Id == transaction.ReloadTransactionId).FirstOrDefault();
                            if (paymentRecord != null)
                            {
                                reloadRecord.PaymentTransactionId = paymentRecord.TransactionId ?? paymentRecord.Status.ToString();
                            }
                        }

                        db.Reloads.Add(reloadRecord);
                        db.SaveChanges();
                        logger.Info($"SaveReloadToDB - SaleID#: {transaction.TransactionId} TransID#: {transaction.TransactionId} saved to DB");
                    }
                    else
                    {
                        logger.Warn($"SaveReloadToDB - TransID#: {transaction.TransactionId} Has already been saved to the DB");
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e, $"SaveReloadToDB - An unhandled exception has occurred");
            }
        }

        /// <summary>
        /// Computes every total from the sale's items and also writes them back onto the Sale, so
        /// calling it refreshes the sale's stored totals. It throws if Sale or SaleItems is null.
        /// </summary>
        public static Helpers.SaleTotal GetSaleTotal(this TransactionDto transaction)
        {
            Helpers.SaleTotal total = new Helpers.SaleTotal();

            // Take one item with Price 5.00, Fee 1.50, Discount 0.35, Deposit 0.10 and Quantity 2.
            // That gives TotalItems 2, TotalProducts 12.30, SubTotal 10.00, TotalDiscounts 0.70,
            // TotalFees 3.00 and TotalDeposits 0.20.
            total.TotalItems = transaction.Sale.SaleItems.Sum(x => x.Quantity);
            total.TotalProducts = transaction.Sale.SaleItems.Sum(x => (x.Price + x.Fee - x.Discount) * x.Quantity);
            total.SubTotal = transaction.Sale.SaleItems.Sum(x => x.Price * x.Quantity);
            total.TotalDiscounts = transaction.Sale.SaleItems.Sum(x => x.Discount * x.Quantity);
            total.TotalFees = transaction.Sale.SaleItems.Sum(x => x.Fee * x.Quantity);
            total.TotalDeposits = transaction.Sale.SaleItems.Sum(x => x.Deposit * x.Quantity);
            // TaxRate is the highest TaxRate1 among the items, or 0 when there are none.
            // MultipleTaxRates looks only at TaxRate1 and ignores the other three rates.
            total.TaxRate = transaction.Sale.SaleItems.OrderByDescending(x => x.TaxRate1).Select(x => x.TaxRate1).FirstOrDefault();
            total.MultipleTaxRates = transaction.Sale.SaleItems.GroupBy(x => x.TaxRate1).Count() > 1;

            // Tax is charged on price plus fee minus discount, never on the deposit, at each of the
            // item's four rates as the cart total does. Rounding happens once on the total, not per
            // item: 6.15 at 0.0825 is 0.507375, which becomes 0.51.
            total.TotalTaxes = transaction.Sale.SaleItems.Sum(x => (x.Price + x.Fee - x.Discount) * (x.TaxRate1 + x.TaxRate2 + x.TaxRate3 + x.TaxRate4) * x.Quantity);
            // Deposits are added untaxed, and taxes are added only after rounding. Continuing the
            // example at a 0.0825 rate: taxes are 12.30 × 0.0825 = 1.01475, which rounds to 1.01,
            // so Total is 12.30 + 0.20 + 1.01 = 13.51.
            total.Total =
                total.TotalProducts +
                total.TotalDeposits;

            total.TotalTaxes = Math.Round(total.TotalTaxes, 2, MidpointRounding.AwayFromZero);
            total.Total += total.TotalTaxes;

            transaction.Sale.FeeTotal = total.TotalFees;
            transaction.Sale.DiscountTotal = total.TotalDiscounts;
            transaction.Sale.DepositTotal = total.TotalDeposits;
            transaction.Sale.ProductTotal = total.TotalProducts;
            transaction.Sale.TaxTotal = total.TotalTaxes;
            transaction.Sale.GrandTotal = total.Total;

            return total;
        }

        /// <summary>
        /// Recomputes the totals on every call, so it also rewrites the Sale's totals.
        /// </summary>
        public static decimal GetGrandTotal(this TransactionDto transaction)
        {
            return transaction.GetSaleTotal().Total;
        }

        /// <summary>
        /// The UI hands over its configuration service, which is the kiosk configuration.
        /// </summary>
        public static void ApplyTieredPricing(this TransactionDto transaction, iConfigurationService configurationService)
        {
            // The cast throws InvalidCastException for any other implementation of
            // iConfigurationService.
            transaction.ApplyTieredPricing((KioskConfiguration)configurationService);
        }

        public static void ApplyTieredPricing(this TransactionDto transaction, KioskConfiguration configuration)
        {
            // Refreshes the Sale totals even when no pricing change applies.
            transaction.GetSaleTotal();

            // The warning below is logged whenever the fee is zero or the transaction is not a
            // purchase, not only when the type is unknown. A pricing type with no case here
            // changes no item but still recomputes the totals.
            if (configuration.TieredPricingFee > 0m && transaction.TransactionType == TransactionType.AUTH_PURCHASE)
            {
                switch (configuration.TieredPricingType)
                {
                    // Fees and discounts are added, never replaced, so each call stacks another
                    // adjustment onto every item; this must run only once per sale.
                    case tieredPricingTypes.tiered:
                        if (transaction.CardSwipes != null)
                        {
                            // Bills pay the fee as a swipe typed CASH does, as the cart total
                            // that the cash screen settles against shows it.
                            if (transaction.TransactionMethod == TransactionMethod.CASH || transaction.CardSwipes.Where(x => x.CardType == CardType.CASH).Any())
                            {
                                if (configuration.TieredPricingFeeType == tieredPricingFeeTypes.percentage)
                                {
                                    transaction.Sale.SaleItems.ForEach(x =>
                                    {
                                        // Rounded per item before it is added: a 3.5 percent fee
                                        // on a 2.99 price is 0.10465, so 0.10 goes onto that
                                        // item's unit fee.
                                        x.Fee += Math.Round(x.Price * (configuration.TieredPricingFee / 100m), 2, MidpointRounding.AwayFromZero);
                                    });
                                }

                                if (configuration.TieredPricingFeeType == tieredPricingFeeTypes.Fixed)
                                {
                                    transaction.Sale.SaleItems.ForEach(x =>
                                    {
                                        // The fixed amount goes onto each item's unit Fee, and
                                        // GetSaleTotal multiplies it by quantity: a 0.25 fee on a
                                        // quantity of 3 adds 0.75.
                                        x.Fee += configuration.TieredPricingFee;
                                    });
                                }
                            }
                        }
                        break;

                    case tieredPricingTypes.cashDiscount:
                        // Unlike the tiered case, this test looks only at the swipes and not at
                        // TransactionMethod. A sale with no CASH swipe, or with a null swipe list,
                        // gets the discount.
                        if (transaction.CardSwipes == null || !transaction.CardSwipes.Where(x => x.CardType == CardType.CASH).Any())
                        {
                            if (configuration.TieredPricingFeeType == tieredPricingFeeTypes.percentage)
                            {
                                transaction.Sale.SaleItems.ForEach(x =>
                                {
                                    x.Discount += Math.Round(x.Price * (configuration.TieredPricingFee / 100m), 2, MidpointRounding.AwayFromZero);
                                });
                            }

                            if (configuration.TieredPricingFeeType == tieredPricingFeeTypes.Fixed)
                            {
                                transaction.Sale.SaleItems.ForEach(x =>
                                {
                                    x.Discount += configuration.TieredPricingFee;
                                });
                            }
                        }
                        break;
                }

                // Recomputes so the Sale totals include the new fees or discounts.
                transaction.GetSaleTotal();
            }
            else
            {
                logger.Warn("Unable to determine Tiered Pricing Type from configuration setting");
            }
        }

        /// <summary>
        /// On the first attempt, this save creates the row and gives the DTO its Id. Because the
        /// status is PROCESSING, the swipes, barcode and token are written unredacted.
        /// </summary>
        public static void NewAttempt(this TransactionDto transaction)
        {
            transaction.Status = CreditHandlerTransactionStatus.PROCESSING;
            transaction.NumberOfAttempts++;
            transaction.LastAttempt = DateTime.Now;
            transaction.SaveToDb();
        }

        /// <summary>
        /// Copies the payment source only when the source method is TOKEN, CARD or BARCODE; any
        /// other method leaves the target untouched. The target's other payment fields are never
        /// cleared.
        /// </summary>
        public static void CopyStoredValue(this TransactionDto transaction, TransactionDto copyFrom)
        {
            List<TransactionMethod> storedValueTypes = new List<TransactionMethod>() { TransactionMethod.TOKEN, TransactionMethod.CARD, TransactionMethod.BARCODE };

            if (copyFrom.TransactionMethod != TransactionMethod.NONE && storedValueTypes.Contains(copyFrom.TransactionMethod))
            {
                transaction.TransactionMethod = copyFrom.TransactionMethod;
                switch (copyFrom.TransactionMethod)
                {
                    case TransactionMethod.BARCODE:
                        transaction.Barcode = copyFrom.Barcode;
                        break;

                    case TransactionMethod.CARD:
                        if (transaction.CardSwipes == null)
                        {
                            transaction.CardSwipes = new List<CardData>();
                        }

                        if (transaction.CardSwipes.Any())
                        {
                            transaction.CardSwipes.Clear();
                        }

                        // Adds nothing when the source has no StoredValue swipe, and throws when the
                        // source CardSwipes list is null.
                        var storedValueSwipe = copyFrom.CardSwipes.Where(x => x.CardType == CardType.StoredValue).FirstOrDefault();
                        if (storedValueSwipe != null)
                        {
                            // Adds the same CardData object, so both transactions then share that
                            // instance.
                            transaction.CardSwipes.Add(storedValueSwipe);
                        }
                        break;

                    case TransactionMethod.TOKEN:
                        transaction.Token = copyFrom.Token;
                        break;
                }
            }
        }

        public static string ToJson(this Sale sale)
        {
            return JsonConvert.SerializeObject(sale);
        }

        /// <summary>
        /// Returns the first non-empty source in this order: Barcode, then the first StoredValue
        /// swipe, then Token. It returns an empty string when none applies.
        /// </summary>
        public static string GetStoredValueCardNumber(this TransactionDto transaction)
        {
            string storedValueCardNumber = string.Empty;
            if (!string.IsNullOrEmpty(transaction.Barcode))
            {
                storedValueCardNumber = transaction.Barcode;
            }
            else
            {
                if (transaction.CardSwipes != null && transaction.CardSwipes.Where(x => x.CardType == CardType.StoredValue).Any())
                {
                    // For a masked track of ";12345=99", start is 1 and the length is min(16, 8),
                    // giving "12345=99". A null Track2Masked throws.
                    string track2 = transaction.CardSwipes.Where(x => x.CardType == CardType.StoredValue).FirstOrDefault().Track2Masked;
                    int start = track2.IndexOf(";") + 1;
                    // Takes up to 16 characters after the first semicolon (from the start when
                    // there is none).
                    storedValueCardNumber = track2.Substring(start, Math.Min(16, track2.Length - start));
                }
                else if (!string.IsNullOrEmpty(transaction.Token))
                {
                    storedValueCardNumber = transaction.Token;
                }
            }

            return storedValueCardNumber;
        }

        public static bool IsStoredValue(this TransactionDto transaction)
        {
            // True when GetStoredValueCardNumber finds a barcode, a stored-value swipe or a token,
            // so it throws in the same cases that method does.
            return !string.IsNullOrEmpty(transaction.GetStoredValueCardNumber());
        }

        #endregion TransactionDto Extensions
    }
}
