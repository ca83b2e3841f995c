/*
 * Builds and saves one outgoing Message row, optionally with a sale flattened to JSON, in its own
 * database context; any failure is logged and gives a null result instead of an exception.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using NLog;

namespace Kiosk.Database
{
    public static class MessageExtension
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Adds an unprocessed Messages row for the middleware to post. A sale is kept as the
        /// JSON the middleware reads back as its SaleDTO.
        /// </summary>
        public static Message CreateNew(MessageTypes messageType, string recipient, string subject, string body = null, Sale sale = null, string attachments = null)
        {
            try
            {
                // MessageTime is local time, and ProcessedDate stays null, leaving the row
                // unprocessed.
                Message message = new Message
                {
                    MessageType = messageType,
                    MessageTime = DateTime.Now,
                    Receipient = recipient,
                    Subject = subject,
                    Body = body,
                    Attachments = attachments
                };

                if (sale != null)
                {
                    // The anonymous type fixes the JSON shape: the date goes out with an offset
                    // (local unless the DateTime is UTC), PaymentTypeId as the enum's number, item
                    // tax ids as TaxID1 to TaxID4, and GrandTotal as the only total; a null
                    // SaleItems gives null.
                    message.Sale = JsonConvert.SerializeObject(new
                    {
                        TransactionDateOffset = new DateTimeOffset(sale.TransactionDate),
                        sale.TransactionId,
                        sale.TieredPricing,
                        PaymentTypeId = (int)sale.PaymentTypeId,
                        sale.GrandTotal,
                        SaleItems = sale.SaleItems?.Select(x => new
                        {
                            x.Deposit, x.Discount, x.Fee, x.Price, x.ProductCode, x.ProductName, x.Quantity, x.ScannedBarcode,
                            x.Tax1, x.TaxRate1, TaxID1 = x.TaxId1, x.Tax2, x.TaxRate2, TaxID2 = x.TaxId2,
                            x.Tax3, x.TaxRate3, TaxID3 = x.TaxId3, x.Tax4, x.TaxRate4, TaxID4 = x.TaxId4
                        })
                    });
                }

                using (EfDbContext db = new EfDbContext())
                {
                    db.Messages.Add(message);
                    db.SaveChanges();
                }
                // SaveChanges has filled in the new row's Id by now.
                return message;
            }
            catch (Exception e)
            {
                logger.Error(e, "CreateNew - an unhandled exception has occurred");
            }
            return null;
        }
    }
}
