/*
 * Checks the database helpers against a test database. MessageExtension.CreateNew is expected to
 * queue messages carrying a JSON copy of their sale. FingerprintExtension lookups are checked by
 * identity and by account. EfDbContext.ClearContent must remove downloaded content but keep
 * recorded bills.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kiosk.Database;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Kiosk.Tests
{
    public class DatabaseTests : DatabaseTest
    {
        [DatabaseFact]
        public void CreateNewWritesAMessageWithItsSale()
        {
            var sale = new Sale
            {
                TransactionId = "T1",
                TransactionDate = DateTime.Now,
                PaymentTypeId = PaymentType.CASH,
                GrandTotal = 2.5m,
                SaleItems = new List<SaleItem> { new SaleItem { ProductCode = "P1", Quantity = 2, Price = 1.25m, TaxId1 = "GST" } }
            };

            // The sale is stored as JSON in the message's Sale column, and the last argument is
            // kept as Attachments. The second call has no sale and carries "door" as its body.
            MessageExtension.CreateNew(MessageTypes.Events, string.Empty, "ShoppingCartCancelled", null, sale, "guid-1");
            MessageExtension.CreateNew(MessageTypes.EQUIPMENTALERT, null, "DeviceAlert", "door");

            using (var db = new EfDbContext())
            {
                // New messages have no ProcessedDate yet, and ordering by Id gives their creation
                // order.
                var messages = db.Messages.Where(m => m.ProcessedDate == null).OrderBy(m => m.Id).ToList();
                Assert.Equal(2, messages.Count);
                Assert.Equal(MessageTypes.Events, messages[0].MessageType);
                Assert.Equal("guid-1", messages[0].Attachments);
                JObject json = JObject.Parse(messages[0].Sale);
                Assert.Equal("T1", (string)json["TransactionId"]);
                // In the JSON the payment type is written as a number. The tax key is spelled
                // TaxID1, which differs from the property name TaxId1.
                Assert.Equal(3, (int)json["PaymentTypeId"]);
                Assert.Equal("GST", (string)json["SaleItems"][0]["TaxID1"]);
                Assert.Equal("door", messages[1].Body);
            }
        }

        [DatabaseFact]
        public void FingerprintsAreFoundByIdentityAndAccount()
        {
            using (var db = new EfDbContext())
            {
                db.Fingerprints.Add(new Fingerprint { AccountId = "A1", Identity = "I1", Created = DateTime.Now, LastAccessed = DateTime.Now });
                db.SaveChanges();
            }

            Assert.Equal("A1", FingerprintExtension.GetFingerprintsByIdentity("I1").Single().AccountId);
            Assert.Empty(FingerprintExtension.GetFingerprintsByIdentity("I2"));
            Assert.True(FingerprintExtension.IsFingerprintRegistered("A1"));
            // An empty account id does not count as registered.
            Assert.False(FingerprintExtension.IsFingerprintRegistered(""));
        }

        [DatabaseFact]
        public void ClearContentRemovesDownloadedContentOnly()
        {
            using (var db = new EfDbContext())
            {
                db.Products.Add(new Product { Code = "P1" });
                db.Advertisements.Add(new Advertisement { Id = 42, LastUpdatedUtc = DateTime.UtcNow });
                db.Bills.Add(new Bill { Denomination = 5, AcceptedDate = DateTime.Now });
                db.SaveChanges();
                // The explicit Id is kept as given, not generated.
                Assert.Equal(42, db.Advertisements.Single().Id);

                db.ClearContent();

                Assert.Empty(db.Products.ToList());
                Assert.Empty(db.Advertisements.ToList());
                // Bills are not downloaded content, so the single bill survives ClearContent.
                Assert.Single(db.Bills.ToList());
            }
        }
    }
}
