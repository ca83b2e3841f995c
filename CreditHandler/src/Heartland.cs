/*
 * Routes each TransactionDto to one of two back ends. Stored-value work (account details,
 * purchase, load, promo-code redemption, reversal) goes as JSON over one lazily created
 * HttpClient. Card work (verify, auth, sale, add-to-batch, reversal, batch close, credential test)
 * goes as SOAP 1.2 messages through a new Portico channel client built for each message.
 * ProcessTransaction is the entry point: it starts an attempt, classifies card swipes with
 * GetCardDataType, picks a handler by TransactionType, and turns a status still left at PROCESSING
 * into SUBMITTED. Each handler stores the request in TransactionData, appends the response to
 * TransactionResult, sets Status and persists with SaveToDb. Card-funded reloads create a
 * dependent credit transaction and submit it through the injected iCreditHandlerService.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DeviceService.Devices;
using Kiosk.Configuration;
using Kiosk.Database;
using Newtonsoft.Json;

namespace CreditHandler
{
    /// <summary>
    /// Stored value and credit clients: TalveNo, Portico
    /// </summary>
    public class Heartland : iCreditHandlerClient
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Connection settings for both back ends, loaded once in the constructor. GetClient,
        /// GetClientRequest, SendMessage and SetEncryptionData all read it, and SendMessage throws
        /// when it is null.
        /// </summary>
        private HeartlandCredential credential;
        //The StoredValueName from the config file
        public string StoredValueName { get; private set; }
        /// <summary>
        /// Sent as device_serial_number in every stored-value purchase, load and reversal body, so
        /// the remote side sees the kiosk under its configured name.
        /// </summary>
        private string kioskName;
        /// <summary>
        /// When true, StoredValueLoad marks a dependent credit transaction that has not yet
        /// succeeded as Offline. When false, it leaves that transaction's Offline value as it was.
        /// </summary>
        private bool offlineCC;
        /// <summary>
        /// Injected service used for two things: submitting the dependent credit transaction of a
        /// card-funded reload, and receiving the result message of every credit reversal that
        /// reaches the gateway.
        /// </summary>
        private iCreditHandlerService creditHandler;
        //TalveNo HttpClient shared between requests hold the entire application process lifespan
        private HttpClient client;
        private CancellationTokenSource cts = new System.Threading.CancellationTokenSource();
        //End Properties ################################################################

        public Heartland(KioskConfiguration kioskConfiguration, iCreditHandlerService creditHandlerService)
        {
            // The credential is loaded first because the StoredValueName fallback just below reads
            // from it.
            credential = new HeartlandCredential().LoadConfigProperties(kioskConfiguration);
            // Default name. A null or empty configured StoredValueName keeps this value, and any
            // other value replaces it.
            StoredValueName = "TalveNo";
            if (!string.IsNullOrEmpty(credential.StoredValueName))
            {
                StoredValueName = credential.StoredValueName;
            }
            // Kiosk name and the offline-card flag are read once here. Later configuration changes
            // are not picked up by this instance.
            this.kioskName = kioskConfiguration.Name;
            this.offlineCC = kioskConfiguration.CreditHandlerOfflineCreditCardSales;

            creditHandler = creditHandlerService;
        }

        /// <summary>
        /// The Portico client responsible for sending Credit messages
        /// </summary>
        /// <returns></returns>
        public HeartlandPorticoService.PosGatewayInterfaceClient GetClient()
        {
            // Stays null when credentials are missing or when building the binding throws. In both
            // cases the failure is only logged and null is returned to the caller.
            HeartlandPorticoService.PosGatewayInterfaceClient client = null;

            try
            {
                if (credential != null)
                {
                    // ServicePointManager is process-wide, so this forces TLS 1.2 for every
                    // connection in the process each time a client is built, not only for this
                    // endpoint.
                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                    // Prepare HTTPS Transport Binding
                    var Htb = new HttpsTransportBindingElement();
                    // Both size limits are raised to int.MaxValue so large SOAP responses are not
                    // rejected by the transport's default quota.
                    Htb.MaxBufferSize = int.MaxValue;
                    Htb.MaxReceivedMessageSize = int.MaxValue;

                    // Prepare Message Encoding Binding
                    var Met = new TextMessageEncodingBindingElement();

                    // Prepare Message Encoding Version
                    Met.MessageVersion = MessageVersion.Soap12;

                    // Prepare Complete Binding
                    var Cb = new CustomBinding(new BindingElement[] { Met, Htb });

                    // Consume the Soap Service
                    var Address = new EndpointAddress(credential.Uri);
                    // The binding pairs SOAP 1.2 text encoding with HTTPS transport. The address
                    // comes from credential.Uri, so a malformed Uri throws here and the catch
                    // below returns null.
                    client = new HeartlandPorticoService.PosGatewayInterfaceClient(Cb, Address);
                }
                else
                {
                    logger.Error("Heartland missing credentials necessary to connect to service");
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "An unhandled exception has occurred while Creating Heartland client");
            }

            return client;
        }

        /// <summary>
        /// The HTTP Client responsible for sending TalveNo messages
        /// </summary>
        /// <param name="method"></param>
        /// <param name="action"></param>
        /// <returns></returns>
        public HttpRequestMessage GetClientRequest(HttpMethod method, string action)
        {
            // Returned as null whenever anything below throws. Callers pass the result straight to
            // SendAsync inside their own try blocks, so that failure lands in the caller's catch.
            HttpRequestMessage request = null;
            try
            {
                // Lazy creation: the first request builds the single shared HttpClient with
                // gzip/deflate decompression, and later requests reuse it along with its pooled
                // connections.
                if (client == null)
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    // DNS results are cached for at most one minute (60000 ms). This lets the
                    // long-lived client follow address changes of the service host without being
                    // recreated.
                    ServicePointManager.DnsRefreshTimeout = (int)TimeSpan.FromMinutes(1).TotalMilliseconds;
                    client = new HttpClient(new HttpClientHandler()
                    {
                        // can't just turn on gzip, i think the heartland US down server isn't returning gzip it defaults to just not compressed maybe, this is costing a lot of memory just to be able to handle both.
                        AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
                    });
                }

                // Ensures exactly one slash between the base and the action. A base of 'x/api'
                // becomes 'x/api/' and then 'x/api/migrate/load'. A base that already ends in '/'
                // is used unchanged.
                var baseUri = credential.TalveNoUri;
                if (!baseUri.EndsWith("/"))
                {
                    baseUri += "/";                 
                }

                // A malformed combined address makes the Uri constructor throw. The catch then
                // logs it and the method returns null.
                var uri = new Uri(baseUri + action);
                request = new HttpRequestMessage(method, uri);
                // The token is sent as the raw Authorization header value. No scheme prefix is
                // added here, so the configured token must already be in the form the service
                // expects.
                request.Headers.Add("Authorization", credential.TalveNoToken);
                request.Headers.Add("Accept", "application/json");

                // From Server - Special "gotcha" with service point manager — its not threadsafe;
                // it has a synchronized HashTable inside it; and FindServicePoint() is '!'(needs writes),
                // so every time you invoke it; it needs to take a full lock on the full hashtable.
                // Since we were doing this on every request for every thread; that caused massive thread contention,
                // and requests just got slower and slower until IIS had to start new apppools to handle the load.
                // You need to set the ConnectionLeaseTimeout to something other than the default (-1),
                // otherwise you will never re-use the http connection (in any .net container).
                // It doesn't need to be exact; util it exceeds how often you call httpclient.sendasync
                ServicePointManager.FindServicePoint(uri).ConnectionLeaseTimeout = (int)TimeSpan.FromMinutes(1).TotalMilliseconds;
            }
            catch (Exception e)
            {
                logger.Error(e, "An unhandled exception occurred while creating a TalveNo request for " + credential.TalveNoUri + " on action:" + action);
            }
            return request;

        }

        /// <summary>
        /// TalveNo StoredValueAccountDetails Request
        /// </summary>
        /// <param name="transaction"></param>
        public void StoredValueAccountDetails(TransactionDto transaction)
        {
            try
            {
                HttpRequestMessage request = GetClientRequest(HttpMethod.Get, "migrate/account/" + transaction.GetStoredValueCardNumber());
                // Blocks the calling thread until the whole body is buffered. ResponseContentRead
                // means the ReadAsStringAsync below completes from memory instead of the network.
                Task<HttpResponseMessage> response = client.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                response.Wait();
                Task<string> jsonContent = response.Result.Content.ReadAsStringAsync();
                jsonContent.Wait();
                // Only status, reason and body length are recorded, not the body itself. For
                // example, '(200 OK) Length:154' is appended, so account details are not copied
                // into TransactionResult.
                transaction.TransactionResult += $"({(int)response.Result.StatusCode} {response.Result.ReasonPhrase}) Length:{jsonContent.Result.Length}";

                if (response.Result.IsSuccessStatusCode)
                {
                    // Any text before the first '{' is dropped before parsing. If the body has no
                    // '{', IndexOf returns -1, Substring throws, and the catch below logs it with
                    // Status unchanged and nothing saved.
                    var responseMessage = JsonConvert.DeserializeObject<AccountDetailsDto>(jsonContent.Result.Substring(jsonContent.Result.IndexOf("{")));
                    // Balance is taken from available_balance. The active flag, points balance and
                    // current balance are kept as strings in Attributes under fixed keys.
                    transaction.StoredValueInfo = new AccountInfo
                    {
                        AccountId = responseMessage.account_Id,
                        Balance = responseMessage.available_balance,
                        Attributes = new Dictionary<string, string>
                        {
                            ["Active"] = responseMessage.active.ToString(),
                            ["Points_Balance"] = responseMessage.points_balance.ToString(),
                            ["Current_Balance"] = responseMessage.current_balance.ToString()
                        }
                    };
                    logger.Info($@"TalveNo GetAccountInfo Success: AccountId: {responseMessage.account_Id} Balance: {responseMessage.available_balance} Active: {responseMessage.active.ToString()} Points Balance: {responseMessage.points_balance}");
                    transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                    transaction.SaveToDb();
                }
                else
                {
                    // A non-success body is parsed as a decline so its code and message can be
                    // logged. The same leading-text trimming and -1 behaviour apply as on success.
                    var responseMessage = JsonConvert.DeserializeObject<DeclinedResponseDto>(jsonContent.Result.Substring(jsonContent.Result.IndexOf("{")));
                    logger.Error($@"TalveNo GetAccountInfo Error: ({response.Result.StatusCode} {response.Result.ReasonPhrase}) {responseMessage.code}: {responseMessage.message}");
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    transaction.SaveToDb();
                }
            }
            catch (Exception e)
            {
                // On an exception, Status keeps its previous value and nothing is saved, so
                // ProcessTransaction may still turn a PROCESSING status into SUBMITTED.
                logger.Error(e, "TalveNo an unhandled exception has occurred while attempting to GetAccountInfo on Transaction: " + transaction.TransactionId);
            }
        }

        /// <summary>
        /// TalveNo StoredValuePurchase Request
        /// </summary>
        /// <param name="transaction"></param>
        public void StoredValuePurchase(TransactionDto transaction)
        {
            try
            {
                HttpRequestMessage request = GetClientRequest(HttpMethod.Post, "migrate/purchase");

                // Each sale item becomes an ItemDto priced net of discount plus fee. Price 10.00,
                // Discount 1.00 and Fee 0.50 give 9.50. Tax is that net price times each of the
                // four rates, summed, then rounded to 2 places away from zero: net 9.99 at 0.05
                // gives 0.4995, sent as 0.50. When the four rates sum to 0 or less, tax is 0.
                // Quantity is sent separately and is not part of the tax expression.
                ItemDto[] items = transaction.Sale.SaleItems.Select(x => new ItemDto()
                {
                    barcode = x.ScannedBarcode,
                    price = x.Price - x.Discount + x.Fee,
                    deposit = x.Deposit,
                    description = x.ProductName,
                    tax = (x.TaxRate1 + x.TaxRate2 + x.TaxRate3 + x.TaxRate4 > 0) ? Math.Round(((x.Price - x.Discount + x.Fee) * x.TaxRate1) + ((x.Price - x.Discount + x.Fee) * x.TaxRate2) + ((x.Price - x.Discount + x.Fee) * x.TaxRate3) + ((x.Price - x.Discount + x.Fee) * x.TaxRate4), 2, MidpointRounding.AwayFromZero) : 0,
                    quantity = x.Quantity
                }).ToArray();

                // TransactionId2 becomes external_reference_id. It is only generated when empty,
                // so a second attempt on the same transaction sends the same reference.
                if (string.IsNullOrEmpty(transaction.TransactionId2))
                {
                    transaction.TransactionId2 = System.Guid.NewGuid().ToString();
                }

                PurchaseDto purchase = null;
                purchase = new PurchaseDto()
                {
                    card_number = transaction.GetStoredValueCardNumber(),
                    device_serial_number = kioskName,
                    external_reference_id = transaction.TransactionId2,
                    items = items
                };

                // The request body is serialized with the real card number before it is masked
                // below. The same purchase object is then reused for the stored copy, so this
                // order must be kept.
                request.Content = new StringContent(JsonConvert.SerializeObject(purchase), Encoding.UTF8, "application/json");

                // We don't want to record any payment infomormation to the database.
                purchase.card_number = (transaction.Barcode?.Length > 0) ? "**** BARCODE ****" : "**** CARD_SWIPE ****";
                // The stored copy has card_number replaced by a barcode placeholder when Barcode
                // is non-empty, or a swipe placeholder otherwise.
                transaction.TransactionData = JsonConvert.SerializeObject(purchase);

                Task<HttpResponseMessage> response = client.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                response.Wait();
                Task<string> jsonContent = response.Result.Content.ReadAsStringAsync();
                jsonContent.Wait();

                // Unlike the account lookup, the full response body is appended to
                // TransactionResult here.
                transaction.TransactionResult += $"({(int)response.Result.StatusCode} {response.Result.ReasonPhrase}) {jsonContent.Result}";

                if (response.Result.IsSuccessStatusCode)
                {
                    var responseMessage = JsonConvert.DeserializeObject<PurchaseResponseDto>(jsonContent.Result.Substring(jsonContent.Result.IndexOf("{")));
                    // The service's transaction_id replaces TransactionId. StoredValueReversal
                    // sends a transaction's TransactionId as original_external_reference_id.
                    transaction.TransactionId = responseMessage.transaction_id.ToString();
                    transaction.StoredValueInfo = new AccountInfo
                    {
                        AccountId = responseMessage.account_id,
                        Balance = responseMessage.new_available_balance,
                        Attributes = new Dictionary<string, string>
                        {
                            ["Points_Balance"] = responseMessage.new_points_balance.ToString()
                        }
                    };
                    logger.Info($@"StoredValuePurchase Success: AccountId: {responseMessage.account_id} New Available Balance: {responseMessage.new_available_balance}  New Points Balance: {responseMessage.new_points_balance}");
                    transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                    // Sale rows are written only on success, and before the transaction record
                    // itself is saved.
                    transaction.SaveSalesToDB();
                    transaction.SaveToDb();
                }
                else
                {
                    var responseMessage = JsonConvert.DeserializeObject<DeclinedResponseDto>(jsonContent.Result.Substring(jsonContent.Result.IndexOf("{")));
                    logger.Error($"StoredValuePurchase Error: ({(int)response.Result.StatusCode} {response.Result.ReasonPhrase}) {responseMessage.code}: {responseMessage.message}");

                    // The check runs on the accumulated TransactionResult, which now includes the
                    // raw response body. Any case-sensitive 'Insufficient Funds' text there sets
                    // the flag.
                    if (transaction.TransactionResult.Contains("Insufficient Funds"))
                    {
                        transaction.InsufficientFunds = true;
                    }

                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    transaction.SaveToDb();
                }
            }
            catch (Exception e)
            {
                // On an exception, Status is left unchanged and nothing is saved, as in the
                // account lookup.
                logger.Error(e, "StoredValuePurchase Error - An unhandled exception has occurred while attempting a Loyalty Purchase");
            }
        }

        /// <summary>
        /// /// TalveNo StoredValueLoad Request
        /// </summary>
        /// <param name="transaction"></param>
        public void StoredValueLoad(TransactionDto transaction)
        {
            try
            {
                // A ReloadAmount of zero or below skips everything and goes to the failure branch
                // at the end.
                if (transaction.ReloadAmount > 0)
                {
                    // Card Reload Dependency CreditSale.
                    if (transaction.ReloadTransaction == null)
                    {
                        //Populate the CardData Belongs to Enums if the payment gateway is already knonwn.
                        transaction.CardSwipes.ForEach((x) => { GetCardDataType(x); });
                        // Only Credit swipes can fund a reload; without one no dependency is
                        // created and ReloadTransaction stays null.
                        if (transaction.CardSwipes.Where(x => x.CardType == CardType.Credit).Any())
                        {
                            //If we have a new card we might need to make this a dependency transaction to pay for the Stored Value Card.
                            transaction.ReloadTransaction = new TransactionDto()
                            {
                                CardSwipes = transaction.CardSwipes.Where(x => x.CardType == CardType.Credit).ToList(),
                                Status = CreditHandlerTransactionStatus.SUBMITTED,
                                TransactionMethod = TransactionMethod.CARD,
                                Sale = new Sale()
                                {
                                    TransactionDate = DateTime.Now,
                                    PaymentTypeId = Kiosk.Database.PaymentType.CREDIT_CARD,
                                    GrandTotal = transaction.ReloadAmount,
                                    SaleItems = new List<SaleItem>() { new SaleItem() { Price = transaction.ReloadAmount, Quantity = 1, ProductName = "Heartland - Stored Value Reload", ProductCode = "StoredValueReload" } }
                                },
                                TransactionType = TransactionType.AUTH_PURCHASE,
                                ReloadAmount = transaction.ReloadAmount,
                                Offline = transaction.Offline
                            };

                            // The dependent transaction is saved first so it has an Id to store in
                            // ReloadTransactionId before it is submitted.
                            transaction.ReloadTransaction.SaveToDb();
                            transaction.ReloadTransactionId = transaction.ReloadTransaction.Id;
                            // The reload now shares the dependent transaction's Sale. That Sale
                            // has one 'StoredValueReload' line priced at ReloadAmount, and its
                            // GrandTotal equals ReloadAmount.
                            transaction.Sale = transaction.ReloadTransaction.Sale;

                            //Send the CreditAuth now we only want to send if we are not offline, we don't want to risk Sending the Cash load without knowing its approved.
                            creditHandler.SubmitTransaction(transaction.ReloadTransaction);
                        }
                    }

                    //We do not send the request to Load until ReloadTransaction.Status == CreditHanlderTransactionStatus.SUCCESS
                    bool send = false;
                    // The reference id is created once and kept across attempts, as in
                    // StoredValuePurchase.
                    if (string.IsNullOrEmpty(transaction.TransactionId2))
                    {
                        transaction.TransactionId2 = System.Guid.NewGuid().ToString();
                    }

                    // Heartland can handle a Cash Reload directly
                    ReloadDto reload = new ReloadDto()
                    {
                        card_number = transaction.GetStoredValueCardNumber(),
                        external_reference_id = transaction.TransactionId2,
                        amount = transaction.ReloadAmount,
                        device_serial_number = kioskName
                    };

                    // Cash loads are sent immediately. Any other method is treated as a card load
                    // that depends on the dependent credit transaction's status.
                    if (transaction.TransactionMethod == TransactionMethod.CASH)
                    {
                        reload.load_type = "cash";
                        send = true;
                    }
                    else if (transaction.ReloadTransaction?.Status != CreditHandlerTransactionStatus.FAILURE) // Default to card but it's optimistic
                    {
                        // A null ReloadTransaction also reaches this branch, because null differs
                        // from FAILURE. The load is sent only once the dependent transaction is
                        // SUCCESS. Otherwise this call sends nothing and leaves the reload's
                        // Status as it was.
                        reload.load_type = "card";
                        if (transaction.ReloadTransaction?.Status == CreditHandlerTransactionStatus.SUCCESS)
                        {
                            send = true;
                            // The amount is formatted as currency using the current culture, for
                            // example 20 becomes '$20.00' under a US culture.
                            logger.Info($@"Heartland Reload: ID:{transaction.Id} Dependent Credit Card Transaction has been approved ID:{transaction.ReloadTransactionId} Amount:{transaction.ReloadTransaction.ReloadAmount:c}");
                        }
                        else if (offlineCC)
                        {
                            // With offline card sales enabled, the dependent credit transaction is
                            // flagged Offline. The reload itself is still not sent in this call.
                            transaction.ReloadTransaction.Offline = true;
                        }
                    }
                    else
                    {
                        // Reached only for non-cash reloads whose dependent credit transaction is
                        // FAILURE. The reload fails without contacting the stored-value service.
                        transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                        transaction.TransactionResult += $"Heartland Reload Failure: Dependent CreditSale transaction ID:({transaction.ReloadTransaction.Id}) failure";
                        transaction.SaveToDb();
                    }

                    if (send)
                    {
                        // SendReload sets the final Status and saves the transaction. When send is
                        // false, this method saves nothing for a pending card load.
                        SendReload(transaction, reload);
                    }
                }
                else
                {
                    // A missing or non-positive amount fails and saves the transaction without any
                    // request.
                    logger.Error("StoredValueLoad Error - No Reload Amount specified");
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    transaction.SaveToDb();
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "StoredValueLoad Error - An unhandled exception has occurred while trying to reload a stored value card");
            }
        }

        /// <summary>
        ///  TalveNo StoredValueLoad Request Helper
        /// </summary>
        /// <param name="transaction"></param>
        /// <param name="reload"></param>
        public void SendReload(TransactionDto transaction, ReloadDto reload)
        {
            try
            {
                HttpRequestMessage request = GetClientRequest(HttpMethod.Post, "migrate/load");

                // As in StoredValuePurchase, the real card number is serialized into the request
                // before the reload object is masked for storage.
                request.Content = new StringContent(JsonConvert.SerializeObject(reload), Encoding.UTF8, "application/json");

                // We don't want to record any payment infomormation to the database.
                reload.card_number = (transaction.Barcode?.Length > 0) ? "**** BARCODE ****" : "**** CARD_SWIPE ****";
                // TransactionData holds the masked reload body, with a barcode or swipe
                // placeholder chosen by whether Barcode is non-empty.
                transaction.TransactionData = JsonConvert.SerializeObject(reload);

                Task<HttpResponseMessage> response = client.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                response.Wait();
                Task<string> jsonContent = response.Result.Content.ReadAsStringAsync();
                jsonContent.Wait();

                transaction.TransactionResult += $"({(int)response.Result.StatusCode} {response.Result.ReasonPhrase}) {jsonContent.Result}";

                if (response.Result.IsSuccessStatusCode)
                {
                    // Load responses are parsed with the same response type as purchases, after
                    // the same leading-text trimming.
                    var responseMessage = JsonConvert.DeserializeObject<PurchaseResponseDto>(jsonContent.Result.Substring(jsonContent.Result.IndexOf("{")));
                    logger.Info($@"Heartland Reload Success: AccountId: {responseMessage.account_id} New Available Balance: {responseMessage.new_available_balance}  New Points Balance: {responseMessage.new_points_balance}");

                    // Only account id and new balance are kept. Unlike a purchase, the points
                    // balance is logged but not stored in Attributes.
                    transaction.StoredValueInfo = new AccountInfo
                    {
                        AccountId = responseMessage.account_id,
                        Balance = responseMessage.new_available_balance
                    };
                    transaction.TransactionId = responseMessage.transaction_id.ToString();
                    transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                    // Reload rows are saved before the transaction record, and only on success.
                    transaction.SaveReloadToDB();
                    transaction.SaveToDb();
                }
                else
                {
                    var responseMessage = JsonConvert.DeserializeObject<DeclinedResponseDto>(jsonContent.Result.Substring(jsonContent.Result.IndexOf("{")));
                    logger.Error($"Heartland Reload Failure: ({(int)response.Result.StatusCode} {response.Result.ReasonPhrase})  {responseMessage.code}: {responseMessage.message}");

                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    transaction.SaveToDb();
                }
            }
            catch (Exception e)
            {
                // On an exception, Status is left unchanged and nothing is saved.
                logger.Error(e, "An unhandled exception has occurred");
            }
        }

        /// <summary>
        ///  TalveNo StoredValueRedeemPromoCode Request
        /// </summary>
        /// <param name="transaction"></param>
        public void StoredValueRedeemPromoCode(TransactionDto transaction)
        {
            try
            {
                // An empty or null PromoCode does nothing: no request, no status change and no
                // save.
                if (!string.IsNullOrEmpty(transaction.PromoCode))
                {
                    HttpRequestMessage request = GetClientRequest(HttpMethod.Post, "migrate/redeem/promotion");

                    // Exactly one identifier is sent. The scanned Barcode goes as oan when
                    // present, otherwise the card number goes as card. The other field stays null
                    // and is dropped by NullValueHandling.Ignore.
                    var promoCodeObject = new RedeemPromoCodeDto()
                    {
                        promo_code = transaction.PromoCode,
                        card = string.IsNullOrEmpty(transaction.Barcode) ? transaction.GetStoredValueCardNumber() : null,
                        oan = !string.IsNullOrEmpty(transaction.Barcode) ? transaction.Barcode : null
                    };

                    request.Content = new StringContent(JsonConvert.SerializeObject(promoCodeObject, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }), Encoding.UTF8, "application/json");

                    // We don't want to record any payment infomormation to the database.
                    promoCodeObject.card = "**** CARD_SWIPE ****";
                    // Both identifier fields are overwritten with placeholders in the stored copy,
                    // whichever one was actually sent.
                    promoCodeObject.oan = "**** BARCODE ****";
                    transaction.TransactionData = JsonConvert.SerializeObject(promoCodeObject);

                    Task<HttpResponseMessage> response = client.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                    response.Wait();
                    Task<string> jsonContent = response.Result.Content.ReadAsStringAsync();
                    jsonContent.Wait();

                    transaction.TransactionResult += $"({(int)response.Result.StatusCode} {response.Result.ReasonPhrase}) {jsonContent.Result}";

                    if (response.Result.IsSuccessStatusCode)
                    {
                        // The success body is parsed whole, without trimming text before the first
                        // '{' as the decline branch does.
                        var responseMessage = JsonConvert.DeserializeObject<RedeemPromoCodeResponseDto>(jsonContent.Result);
                        logger.Info($@"Heartland Reload Success: Redeemed Code: {responseMessage.redeemed_code} Redeemed Credit: {responseMessage.redeemed_credit} New Balance: {responseMessage.new_balance}");
                        // No AccountId is set. Only the new balance and the redeemed credit, as a
                        // string attribute, are kept.
                        transaction.StoredValueInfo = new AccountInfo
                        {
                            Balance = responseMessage.new_balance,
                            Attributes = new Dictionary<string, string>
                            {
                                ["Redeemed_Credit"] = responseMessage.redeemed_credit.ToString()
                            }
                        };
                        transaction.TransactionId = responseMessage.transaction_id.ToString();
                        transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                        transaction.SaveToDb();
                    }
                    else
                    {
                        var responseMessage = JsonConvert.DeserializeObject<DeclinedResponseDto>(jsonContent.Result.Substring(jsonContent.Result.IndexOf("{")));
                        logger.Error($@"StoredValueRedeemPromoCode Error: ({(int)response.Result.StatusCode} {response.Result.ReasonPhrase})  {responseMessage.code}: {responseMessage.message}");

                        transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                        transaction.SaveToDb();
                    }
                }
            }
            catch (Exception e)
            {
                // Unlike purchase and load, an exception here marks the transaction FAILURE,
                // appends a fixed message and saves it.
                logger.Error(e, "StoredValueRedeemPromoCode Error - An unhandled exception has occurred while trying to redeem a promo code");

                transaction.TransactionResult += "Error - An unhandled exception has occurred while trying to redeem a promo code";
                transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                transaction.SaveToDb();
            }
        }

        /// <summary>
        ///  TalveNo StoredValueReversal Request
        /// </summary>
        /// <param name="transaction"></param>
        public void StoredValueReversal(TransactionDto transaction)
        {
            try
            {
                // Without a TransactionId there is nothing to reverse, and the method returns with
                // no request, status change or save.
                if (!string.IsNullOrEmpty(transaction.TransactionId))
                {
                    HttpRequestMessage request = GetClientRequest(HttpMethod.Post, "migrate/reversal");

                    // A new reference is always generated, overwriting any earlier TransactionId2,
                    // so each reversal attempt carries its own external_reference_id.
                    transaction.TransactionId2 = System.Guid.NewGuid().ToString();
                    // The original reference comes from TransactionId, and the original type is
                    // fixed to 'purchase' whichever operation produced it.
                    var promoCodeObject = new ReversalDto()
                    {
                        external_reference_id = transaction.TransactionId2,
                        original_external_reference_id = transaction.TransactionId,
                        original_transaction_type = "purchase",
                        device_serial_number = kioskName
                    };

                    // TransactionData is exactly the body sent. The reversal carries no card
                    // number, so no masking step is needed.
                    transaction.TransactionData = JsonConvert.SerializeObject(promoCodeObject, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                    request.Content = new StringContent(transaction.TransactionData, Encoding.UTF8, "application/json");

                    Task<HttpResponseMessage> response = client.SendAsync(request, HttpCompletionOption.ResponseContentRead);
                    response.Wait();
                    Task<string> jsonContent = response.Result.Content.ReadAsStringAsync();
                    jsonContent.Wait();

                    transaction.TransactionResult += $"({(int)response.Result.StatusCode} {response.Result.ReasonPhrase}) {jsonContent.Result}";

                    if (response.Result.IsSuccessStatusCode)
                    {
                        var responseMessage = JsonConvert.DeserializeObject<ReversalResponseDto>(jsonContent.Result);
                        logger.Info($@"Reversal Success: TXID: {responseMessage.transaction_id} Transaction Amount: {responseMessage.net_transaction_amount} New Balance: {responseMessage.new_available_balance}");

                        // On success, TransactionId is replaced by the reversal's own
                        // transaction_id, and the original reference is no longer kept on this
                        // record.
                        transaction.TransactionId = responseMessage.transaction_id.ToString();
                        transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                        transaction.SaveToDb();
                    }
                    else
                    {
                        var responseMessage = JsonConvert.DeserializeObject<DeclinedResponseDto>(jsonContent.Result.Substring(jsonContent.Result.IndexOf("{")));
                        logger.Error($@"StoredValueReversal Error: ({(int)response.Result.StatusCode} {response.Result.ReasonPhrase})  {responseMessage.code}: {responseMessage.message}");

                        transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                        transaction.SaveToDb();
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "StoredValueReversal Error - An unhandled exception has occurred");

                // Any exception, including a malformed response, marks the reversal FAILURE and
                // saves it.
                transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                transaction.SaveToDb();
            }
        }

        /// <summary>
        /// Makes no network call. Once StoredValueInfo is set, it copies the stored-value card
        /// number into Token and marks the transaction SUCCESS. Without StoredValueInfo nothing
        /// changes here, and ProcessTransaction may then turn a PROCESSING status into SUBMITTED.
        /// </summary>
        private void RegisterToken(TransactionDto transaction)
        {
            try
            {
                if (transaction.StoredValueInfo != null)
                {
                    logger.Info($"TalveNo Register Token: {transaction.Id} Success");
                    transaction.Token = transaction.GetStoredValueCardNumber();
                    transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                    transaction.SaveToDb();
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "TalveNo an unhandled exception has occurred while trying to RegisterToken on Transaction:" + transaction.TransactionId);
                transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                transaction.SaveToDb();
            }
        }

        /// <summary>
        /// Local only, like RegisterToken. It succeeds when both StoredValueInfo and Token are
        /// present and leaves Token as it is. Otherwise nothing changes.
        /// </summary>
        private void UnregisterToken(TransactionDto transaction)
        {
            try
            {
                if (transaction.StoredValueInfo != null && transaction.Token != null)
                {
                    logger.Info($"TalveNo Unregister Token: {transaction.Id} Success");
                    transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                    transaction.SaveToDb();
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "TalveNo an unhandled exception has occurred while trying to Unregister token on Transaction:" + transaction.TransactionId);
                transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                transaction.SaveToDb();
            }
        }

        /// <summary>
        ///  Heartland Portico: SendMessage Wrapper for all messages
        /// </summary>
        /// <param name="transaction"></param>
        /// <param name="clientTxnId"></param>
        /// <returns></returns>
        private HeartlandPorticoService.PosResponse SendMessage(HeartlandPorticoService.PosRequestVer10Transaction transaction, long clientTxnId = 0)
        {
            //Credential
            if (credential != null)
            {
                // A new channel client is built for every message. GetClient returns null only
                // when setup failed, and the exception from DoTransaction then reaches the
                // caller's catch.
                var client = GetClient();

                HeartlandPorticoService.PosRequest request = new HeartlandPorticoService.PosRequest();
                request.Ver10 = new HeartlandPorticoService.PosRequestVer10();
                request.Ver10.Header = new HeartlandPorticoService.PosRequestVer10Header();
                // The header carries the configured identity fields on every message, so every
                // credential value must be loaded before any Portico call.
                request.Ver10.Header.DeveloperID = credential.DeveloperId;
                request.Ver10.Header.VersionNbr = credential.VersionNbr;
                request.Ver10.Header.DeviceId = credential.DeviceId;
                request.Ver10.Header.LicenseId = credential.LicenseId;
                request.Ver10.Header.Password = credential.Password;
                request.Ver10.Header.UserName = credential.Username;
                request.Ver10.Header.SiteId = credential.SiteId;
                // ClientTxnId is sent only when non-zero. The matching Specified flag tells the
                // XML serializer to emit this optional field.
                if (clientTxnId != 0)
                {
                    request.Ver10.Header.ClientTxnId = clientTxnId;
                    request.Ver10.Header.ClientTxnIdSpecified = true;
                }
                request.Ver10.Transaction = transaction;

                // Synchronous SOAP call. The response header's GatewayRspCode is what every caller
                // inspects first.
                var response = client.DoTransaction(request);
                return response;
            }
            else
            {
                throw new Exception("Heartland Portico SendMessage, Error: service cannot locate authentication credentials");
            }
        }

        /// <summary>
        /// Heartland Portico CreditAccountVerify Request
        /// </summary>
        /// <param name="transaction"></param>
        public void CreditAccountVerify(TransactionDto transaction)
        {
            try
            {
                // Each handler logs the attempt count, which lets repeated attempts on one
                // transaction be told apart.
                logger.Info($@"Credit Account Verify: Transaction: {transaction.Id} Attempt: {transaction.NumberOfAttempts}");

                transaction.CardSwipes.ForEach((x) => { GetCardDataType(x); });
                // Swipes are classified first so that stored-value cards are never sent to the
                // card gateway; only the first Credit swipe is used.
                var cardData = transaction.CardSwipes.Where(x => x.CardType == CardType.Credit).FirstOrDefault();

                // Without a credit swipe nothing is sent or saved, and Status stays as
                // ProcessTransaction found it.
                if (cardData != null)
                {
                    HeartlandPorticoService.PosRequestVer10Transaction portico = new HeartlandPorticoService.PosRequestVer10Transaction();
                    portico.ItemElementName = HeartlandPorticoService.ItemChoiceType1.CreditAccountVerify;

                    HeartlandPorticoService.PosCreditAccountVerifyReqType verify = new HeartlandPorticoService.PosCreditAccountVerifyReqType();
                    verify.Block1 = new HeartlandPorticoService.CreditAccountVerifyBlock1Type();
                    verify.Block1.CardData = new HeartlandPorticoService.CardDataType();
                    verify.Block1.CardData.EncryptionData = SetEncryptionData(cardData);

                    HeartlandPorticoService.CardDataTypeTrackData track2 = new HeartlandPorticoService.CardDataTypeTrackData();
                    track2.Value = cardData.Track2;
                    // Contactless swipes are tagged NFC, and every other swipe is tagged EMV.
                    track2.method = cardData.Contactless ? HeartlandPorticoService.CardDataTypeTrackDataMethod.NFC : HeartlandPorticoService.CardDataTypeTrackDataMethod.EMV;
                    track2.methodSpecified = true;
                    verify.Block1.CardData.Item = track2;

                    portico.Item = verify;

                    // The request XML is stored before sending, so it is on the transaction even
                    // if the call throws.
                    transaction.TransactionData = portico.ToXml();

                    HeartlandPorticoService.PosResponse response = SendMessage(portico);

                    transaction.TransactionResult += response.ToXml();

                    // Any non-zero gateway code means failure. A verify needs no transaction-level
                    // RspCode check, unlike CreditSale and CreditReversal.
                    if (response.Ver10.Header.GatewayRspCode != 0)
                    {
                        transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                        logger.Info($@"Credit Account Verify: Transaction - Error: {transaction.Id} {response.Ver10.Header.GatewayRspCode}-{response.Ver10.Header.GatewayRspMsg}");
                    }
                    else
                    {
                        transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                    }

                    // GatewayTxnId is stored on both success and failure.
                    transaction.TransactionId = response.Ver10.Header.GatewayTxnId.ToString();
                    transaction.SaveToDb();
                    logger.Info("Heartland CreditAccountVerify ResponseMessage: " + response.Ver10.Header.GatewayRspCode + "-" + response.Ver10.Header.GatewayRspMsg);
                }
            }
            catch (Exception e)
            {
                logger.Error(e, $@"Heartland Error: an unhandled exception has occurred while trying to CreditAccountVerify on Transaction:{transaction.Id}");
            }
        }

        /// <summary>
        /// Builds the encryption block for track 2. The version always comes from configuration,
        /// and the key field depends on it: KTB for '02', KSN for '03', and neither for any other
        /// value. An empty key on the card leaves the field unset.
        /// </summary>
        private HeartlandPorticoService.EncryptionDataType SetEncryptionData(CardData cardData)
        {
            var encryptionData = new HeartlandPorticoService.EncryptionDataType();
            encryptionData.Version = credential.EncryptionVersionType;
            encryptionData.EncryptedTrackNumber = "2";
            if (credential.EncryptionVersionType == "02")
            {
                if (!string.IsNullOrEmpty(cardData.KeyTransmissionBlock))
                {
                    encryptionData.KTB = cardData.KeyTransmissionBlock;
                }
            }
            else if (credential.EncryptionVersionType == "03")
            {
                if (!string.IsNullOrEmpty(cardData.KeySerialNumber))
                {
                    encryptionData.KSN = cardData.KeySerialNumber;
                }
            }
            
            return encryptionData;
        }

        /// <summary>
        /// Heartland Portico - CreditAuth Request
        /// </summary>
        /// <param name="transaction"></param>
        public void CreditAuth(TransactionDto transaction)
        {

            try
            {
                logger.Info($@"Credit Auth: Transaction: {transaction.Id} Attempt: {transaction.NumberOfAttempts}");

                transaction.CardSwipes.ForEach((x) => { GetCardDataType(x); });
                // Only the first swipe classified as Credit is used. Stored-value swipes in the
                // same transaction are ignored here.
                var cardData = transaction.CardSwipes.Where(x => x.CardType == CardType.Credit).FirstOrDefault();

                if (cardData != null)
                {
                    HeartlandPorticoService.PosRequestVer10Transaction portico = new HeartlandPorticoService.PosRequestVer10Transaction();
                    portico.ItemElementName = HeartlandPorticoService.ItemChoiceType1.CreditAuth;

                    HeartlandPorticoService.PosCreditAuthReqType auth = new HeartlandPorticoService.PosCreditAuthReqType();
                    auth.Block1 = new HeartlandPorticoService.CreditAuthReqBlock1Type();
                    auth.Block1.CardData = new HeartlandPorticoService.CardDataType();
                    auth.Block1.CardData.EncryptionData = SetEncryptionData(cardData);

                    HeartlandPorticoService.CardDataTypeTrackData track2 = new HeartlandPorticoService.CardDataTypeTrackData();
                    track2.Value = cardData.Track2;
                    track2.method = cardData.Contactless ? HeartlandPorticoService.CardDataTypeTrackDataMethod.NFC : HeartlandPorticoService.CardDataTypeTrackDataMethod.EMV;
                    track2.methodSpecified = true;
                    auth.Block1.CardData.Item = track2;
                    // The authorized amount is the transaction's grand total.
                    auth.Block1.Amt = transaction.GetGrandTotal();
                    portico.Item = auth;

                    transaction.TransactionData = portico.ToXml();

                    //Generate an Unique timestamp this is required for duplicate transaction requests.. 
                    transaction.TransactionId2 = transaction.GenerateTimestamp().ToString();
                    // The timestamp id goes into TransactionId2 and into the header's ClientTxnId.
                    // CreditReversal later parses a TransactionId into ClientTxnId, so this number
                    // is what a reversal can reference.
                    HeartlandPorticoService.PosResponse response = SendMessage(portico, long.Parse(transaction.TransactionId2));

                    transaction.TransactionResult += response.ToXml();
                    if (response.Ver10.Header.GatewayRspCode != 0)
                    {
                        transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                        logger.Info($@"Heartland CreditAuth: Transaction - Error: {transaction.Id} {response.Ver10.Header.GatewayRspCode}-{response.Ver10.Header.GatewayRspMsg}");
                    }
                    else
                    {
                        // A successful auth ends as OPENAUTH, not SUCCESS. BatchTransactions later
                        // selects exactly these to add to a batch.
                        transaction.Status = CreditHandlerTransactionStatus.OPENAUTH;

                        var responseTransaction = (HeartlandPorticoService.AuthRspStatusType)response.Ver10.Transaction.Item;
                        logger.Info($@"Heartland CreditAuth - Success: {transaction.Id} Transaction Response: {responseTransaction.RspText} {responseTransaction.CardType} {responseTransaction.AuthCode} GatewayTxnId: {response.Ver10.Header.GatewayTxnId}");
                    }

                    transaction.TransactionId = response.Ver10.Header.GatewayTxnId.ToString();
                    if (transaction.Status == CreditHandlerTransactionStatus.OPENAUTH)
                    {
                        // Sale rows are written only for open auths, never for declined ones.
                        transaction.SaveSalesToDB();
                    }
                    transaction.SaveToDb();
                }
            }
            catch (Exception e)
            {
                logger.Error(e, $@"Heartland Error: an unhandled exception has occurred while trying to CreditAuth on Transaction:{transaction.Id}");
                // Unlike CreditSale, an exception still saves the transaction, keeping whatever
                // TransactionData and Status were set before the failure.
                transaction.SaveToDb();
            }
        }

        /// <summary>
        /// Heartland Portico - BatchTransaction TransactionDtos
        /// </summary>
        /// <param name="transactions"></param>
        public void BatchTransactions(List<TransactionDto> transactions)
        {
            try
            {
                // Only OPENAUTH entries are batched, and others in the list are skipped. ToList
                // builds the selection before any BatchTransaction call changes a status.
                transactions.Where(x => x.Status == CreditHandlerTransactionStatus.OPENAUTH).ToList().ForEach(x => BatchTransaction(x));
            }
            catch (Exception e)
            {
                logger.Error(e, $@"Heartland - BatchTransactions - An unhandled exception has occurred");
            }
        }

        /// <summary>
        /// Heartland Portico - BatchTransacion
        /// </summary>
        /// <param name="transaction"></param>
        public void BatchTransaction(TransactionDto transaction)
        {
            try
            {
                logger.Error($"Heartland AddToBatch attempting to add Sale TransactionId: " + transaction.Sale?.TransactionId + " to a new/existing batch");

                HeartlandPorticoService.PosRequestVer10Transaction addToBatch = new HeartlandPorticoService.PosRequestVer10Transaction();
                addToBatch.ItemElementName = HeartlandPorticoService.ItemChoiceType1.CreditAddToBatch;
                HeartlandPorticoService.PosCreditAddToBatchReqType addToBatchRequest = new HeartlandPorticoService.PosCreditAddToBatchReqType();

                long gatewayTxnId = 0;
                // TransactionId is expected to hold the numeric GatewayTxnId from the auth. If it
                // doesn't parse, the error is logged and the request is still sent with
                // GatewayTxnId left unset.
                if (long.TryParse(transaction.TransactionId, out gatewayTxnId))
                {
                    addToBatchRequest.GatewayTxnId = gatewayTxnId;
                }
                else
                {
                    logger.Error("Heartland AddToBatch Error: Unable to parse GatewayTxnId from Transaction: " + transaction?.TransactionId);
                }

                addToBatch.Item = addToBatchRequest;
                transaction.TransactionData = addToBatch.ToXml();
                HeartlandPorticoService.PosResponse response = SendMessage(addToBatch);

                transaction.TransactionResult += response.ToXml();

                // A zero code moves the auth from OPENAUTH to SUCCESS, which also removes it from
                // later batching runs. A non-zero code sets FAILURE.
                if (response.Ver10.Header.GatewayRspCode != 0)
                {
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    logger.Info($@"Heartland AddToBatch: Transaction - Error: {transaction.TransactionId} {response.Ver10.Header.GatewayRspCode}-{response.Ver10.Header.GatewayRspMsg}");
                }
                else
                {
                    transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                    logger.Info($@"Heartland AddToBatch Success: {transaction.TransactionId} {response.Ver10.Header.GatewayRspCode}-{response.Ver10.Header.GatewayRspMsg} BatchId: {response.Ver10.Header.BatchId}");
                }

                // The transaction is saved on both outcomes, with the add-to-batch request and
                // response recorded.
                transaction.SaveToDb();
            }
            catch (Exception e)
            {
                logger.Error(e, $@"Heartland an unhandled exception has occurred while trying to GetCardInfo on Transaction:{transaction.TransactionId}");
            }
        }

        /// <summary>
        /// Heartland Portico - CreditReversal Request
        /// </summary>
        /// <param name="transaction"></param>
        public void CreditReversal(TransactionDto transaction)
        {
            try
            {
                logger.Info($"Heartland CreditReversal attempting to reverse TransactionId: " + transaction.TransactionId + " to a new/existing batch");

                HeartlandPorticoService.PosRequestVer10Transaction creditReversalRequest = new HeartlandPorticoService.PosRequestVer10Transaction();
                creditReversalRequest.ItemElementName = HeartlandPorticoService.ItemChoiceType1.CreditReversal;
                HeartlandPorticoService.PosCreditReversalReqType creditReversal = new HeartlandPorticoService.PosCreditReversalReqType();

                long gatewayTxnId = 0;
                // A non-numeric TransactionId fails the reversal immediately, before any gateway
                // call.
                if (long.TryParse(transaction.TransactionId, out gatewayTxnId))
                {
                    creditReversal.Block1 = new HeartlandPorticoService.CreditReversalReqBlock1Type();
                    // The void's TransactionId is the sale's client transaction id (its
                    // TransactionId2), sent in the ClientTxnId field, not as a GatewayTxnId.
                    creditReversal.Block1.ClientTxnId = gatewayTxnId;
                    creditReversal.Block1.ClientTxnIdSpecified = true;
                }
                else
                {
                    logger.Error("Heartland CreditReversal Error: Unable to parse GatewayTxnId from Sale TransactionId: " + transaction.Sale?.TransactionId);
                    // This early return does not notify the credit handler.
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    transaction.SaveToDb();
                    return;
                }


                // The reversed amount is this transaction's grand total, not a figure taken from
                // the original sale's response.
                creditReversal.Block1.Amt = transaction.GetGrandTotal();
                creditReversalRequest.Item = creditReversal;
                transaction.TransactionData = creditReversalRequest.ToXml();

                HeartlandPorticoService.PosResponse response = SendMessage(creditReversalRequest);
                transaction.TransactionResult += response.ToXml();
                string message = string.Empty;
                // Success needs a zero gateway code and a transaction-level RspCode of '00'. Every
                // other combination, including a missing item, counts as failure.
                if (response != null && response.Ver10?.Header?.GatewayRspCode == 0 && response.Ver10?.Transaction?.Item != null && ((HeartlandPorticoService.AuthRspStatusType)response?.Ver10?.Transaction?.Item).RspCode == "00")
                {
                    transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                    message = $@"Heartland CreditReversal: Transaction - Success: {transaction.TransactionId} GatewayTxnId: {response.Ver10.Header.GatewayTxnId}";
                    logger.Info(message);
                }
                else
                {
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    message = $@"Heartland CreditReversal: Transaction - Error: {transaction.TransactionId} {response.Ver10.Header.GatewayRspCode}-{response.Ver10.Header.GatewayRspMsg}";
                    logger.Error(message);
                }

                // The handler receives the logged message on both success and failure, before the
                // record is saved.
                creditHandler.ReverseTransaction(message);

                transaction.SaveToDb();
            }
            catch (Exception e)
            {
                logger.Error(e, $@"Heartland an unhandled exception has occurred while trying submit a Credit Reversal on Transaction:{transaction.TransactionId}");
            }
        }

        /// <summary>
        /// Heartland Portico - BatchClose Request
        /// </summary>
        /// <returns></returns>
        public bool BatchClose()
        {
            // Returns true when a batch was closed or when the gateway reports none open. Returns
            // false for any other code or on an exception.
            bool result = false;

            try
            {
                HeartlandPorticoService.PosRequestVer10Transaction batchClose = new HeartlandPorticoService.PosRequestVer10Transaction();
                batchClose.ItemElementName = HeartlandPorticoService.ItemChoiceType1.BatchClose;
                batchClose.Item = "BatchClose";

                HeartlandPorticoService.PosResponse response = SendMessage(batchClose);

                // Each close attempt creates its own CLOSEBATCH transaction record, holding the
                // request and response XML.
                TransactionDto transaction = new TransactionDto()
                {
                    TransactionData = batchClose.ToXml(),
                    TransactionResult = response.ToXml(),
                    TransactionMethod = TransactionMethod.CARD,
                    TransactionType = TransactionType.CLOSEBATCH,
                };

                transaction.TransactionResult += response.ToXml();

                // Code 0 means a batch was closed, and the batch id, sequence number and total are
                // logged from the close response.
                if (response.Ver10.Header.GatewayRspCode == 0)
                {
                    var responseTransaction = (HeartlandPorticoService.PosBatchCloseRspType)response.Ver10.Transaction.Item;

                    transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                    transaction.TransactionId = response.Ver10.Header.GatewayTxnId.ToString();

                    logger.Info($@"Heartland BatchClose: Success: GatewayTxnId: {response.Ver10.Header.GatewayTxnId} BatchId: {responseTransaction.BatchId} - {responseTransaction.BatchSeqNbr} TotalAmt: {responseTransaction.TotalAmt}");
                    result = true;
                }
                else if (response.Ver10.Header.GatewayRspCode == 5)
                {
                    // Code 5 is treated as 'no open batches', so it is recorded as SUCCESS and the
                    // method returns true.
                    transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                    transaction.TransactionId = response.Ver10.Header.GatewayTxnId.ToString();
                    logger.Info($@"Heartland BatchClose: No Open Batches to close: GatewayTxnId: {response.Ver10.Header.GatewayTxnId}");
                    result = true;
                }
                else
                {
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;

                    logger.Error($@"Heartland BatchClose: Error: {response.Ver10.Header.GatewayRspCode}-{response.Ver10.Header.GatewayRspMsg} GatewayTxnId: {response.Ver10.Header.GatewayTxnId} BatchId: {response.Ver10.Header.BatchId}");
                }

                // The record is saved on every outcome that got a response. An exception before
                // this point leaves nothing saved.
                transaction.SaveToDb();
            }
            catch (Exception e)
            {
                logger.Error(e, "Heartland an unhandled exception has occurred while trying to BatchClose");
            }

            return result;
        }

        /// <summary>
        /// Heartland Portico - CreditSale Request
        /// </summary>
        /// <param name="transaction"></param>
        public void CreditSale(TransactionDto transaction)
        {
            try
            {
                logger.Info($@"Credit Sale: Transaction: {transaction.TransactionId} Attempt: {transaction.NumberOfAttempts}");

                // Unlike CreditAuth and CreditAccountVerify, swipes are not classified here. It
                // relies on CardType being set already, as ProcessTransaction does for
                // AUTH_PURCHASE.
                var cardData = transaction.CardSwipes.Where(x => x.CardType == CardType.Credit).FirstOrDefault();

                if (cardData != null)
                {
                    HeartlandPorticoService.PosRequestVer10Transaction portico = new HeartlandPorticoService.PosRequestVer10Transaction();
                    portico.ItemElementName = HeartlandPorticoService.ItemChoiceType1.CreditSale;

                    HeartlandPorticoService.PosCreditSaleReqType sale = new HeartlandPorticoService.PosCreditSaleReqType();
                    sale.Block1 = new HeartlandPorticoService.CreditSaleReqBlock1Type();
                    sale.Block1.CardData = new HeartlandPorticoService.CardDataType();

                    sale.Block1.CardData.EncryptionData = SetEncryptionData(cardData);

                    HeartlandPorticoService.CardDataTypeTrackData track2 = new HeartlandPorticoService.CardDataTypeTrackData();
                    track2.Value = cardData.Track2;
                    track2.method = cardData.Contactless ? HeartlandPorticoService.CardDataTypeTrackDataMethod.NFC : HeartlandPorticoService.CardDataTypeTrackDataMethod.EMV;
                    track2.methodSpecified = true;
                    sale.Block1.CardData.Item = track2;

                    // The charged amount is the grand total. For a dependent reload sale, that
                    // equals ReloadAmount.
                    sale.Block1.Amt = transaction.GetGrandTotal();

                    portico.Item = sale;

                    transaction.TransactionData = portico.ToXml();
                    //Generate an Unique timestamp this is required for duplicate transaction requests..  
                    transaction.TransactionId2 = transaction.GenerateTimestamp().ToString();
                    // As in CreditAuth, a timestamp id is stored in TransactionId2 and sent as
                    // ClientTxnId.
                    HeartlandPorticoService.PosResponse response = SendMessage(portico, long.Parse(transaction.TransactionId2));

                    transaction.TransactionResult += response.ToXml();

                    // TransactionId is set before the outcome is judged, so a declined sale still
                    // records its GatewayTxnId.
                    transaction.TransactionId = response?.Ver10?.Header?.GatewayTxnId.ToString();

                    // A sale succeeds only with a zero gateway code and a transaction-level
                    // RspCode of '00', the same rule used by CreditReversal.
                    if (response?.Ver10?.Header?.GatewayRspCode == 0 && response?.Ver10?.Transaction?.Item != null && ((HeartlandPorticoService.AuthRspStatusType)response?.Ver10?.Transaction?.Item).RspCode == "00")
                    {
                        transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                        // This type of request does not record any SaleData, we already have this.
                        if (transaction.ReloadAmount == 0)
                        {
                            // A dependent reload sale skips writing sale rows. For example,
                            // ReloadAmount 20 skips them, while ReloadAmount 0 writes them.
                            transaction.SaveSalesToDB();
                        }
                        var responseTransaction = (HeartlandPorticoService.AuthRspStatusType)response.Ver10.Transaction.Item;
                        logger.Info("Credit Sale: Transaction - Success: " + transaction.TransactionId + " Transaction Response: " + responseTransaction.RspText + " " + responseTransaction.CardType + " " + responseTransaction.AuthCode);
                    }
                    else
                    {
                        transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                        logger.Info($@"Credit Sale: Transaction - Error: {transaction.Id} {transaction.TransactionId} Gateway Response {response?.Ver10?.Header?.GatewayRspCode}-{response?.Ver10?.Header?.GatewayRspMsg}");
                    }

                    // Saved on both outcomes. An exception leaves the record unsaved and Status
                    // unchanged.
                    transaction.SaveToDb();
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "Heartland Error: an unhandled exception has occurred while attempting a CreditSale on Transaction:" + transaction.TransactionId);
            }
        }

        /// <summary>
        /// Heartland Portico - TestCredentials Request
        /// </summary>
        public void TestCredentials()
        {
            // Not wrapped in try/catch, so a missing credential or a transport failure propagates
            // to the caller. The response code is only logged.
            HeartlandPorticoService.PosResponse response = SendMessage(new HeartlandPorticoService.PosRequestVer10Transaction
            {
                Item = "TestCredentials",
                ItemElementName = HeartlandPorticoService.ItemChoiceType1.TestCredentials
            });

            logger.Info($@"Heartland TestCredentials ResponseMessage: {response.Ver10.Header.GatewayRspCode}-{response.Ver10.Header.GatewayRspMsg}");

        }

        /// <summary>
        /// TalveNo - Is a Barcode a TalveNo Format?
        /// </summary>
        /// <param name="barcode"></param>
        /// <returns></returns>
        public bool IsBarcodePayment(string barcode)
        {
            bool result = false;

            if (!string.IsNullOrEmpty(barcode))
            {
                // Only the length is checked. Exactly 14 characters returns true, while null,
                // empty or any other length returns false; a 13-character code, for example, logs
                // a warning and returns false.
                if (barcode.Length != 14)
                {
                    logger.Warn($"GetStoredValueCardNumber Barcode detected {barcode} is not the correct length {barcode.Length}");
                }
                else
                {
                    logger.Info($"IsBarcodePayment = True {barcode} is correct length for TalveNo");
                    result = true;
                }
            }
            return result;
        }


        /// <summary>
        /// If there is a Barcode, it prevents manual barcode entry on this kiosk
        /// </summary>
        /// <returns></returns>
        public bool HasBarcodePayment()
        {
            // Constant, so it does not depend on configuration.
            return true;
        }

        /// <summary>
        /// TalveNo GetCardType
        /// </summary>
        public void GetCardDataType(CardData cardData)
        {
            // Prefixes that mark a swipe as stored value. Each entry is compared as literal text,
            // so the entry containing asterisks matches only masked data with asterisks in those
            // places.
            List<string> heartlandCardTypes = new List<string> { "627722", "627700", "6277**" };
            try
            {
                if (!string.IsNullOrEmpty(cardData.Track2Masked))
                {
                    // The first character is skipped and the next six are compared. For masked
                    // data of any one character followed by '627700...', the compared text is
                    // '627700', which gives StoredValue. A one-character value compares as empty
                    // text and gives Credit.
                    if (heartlandCardTypes.Contains(new string(cardData.Track2Masked.Substring(1).Take(6).ToArray())))
                    {
                        // Classification here decides routing: StoredValue goes to the
                        // stored-value service, and anything else with track data is treated as a
                        // credit card.
                        cardData.CardType = CardType.StoredValue;
                    }
                    else
                    {
                        cardData.CardType = CardType.Credit;
                    }
                }
                else
                {
                    // With no masked track data, CardType keeps whatever value it already had.
                    logger.Error("Heartland Attempt to get Card Type failed for Card Swipe - No valid payment information entered");
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "An unhandled exception has occurred while deterimining Card Type");
            }
        }

        /// <summary>
        /// Redirects Transaction Requests to the Correct Portico or TalveNo Request
        /// </summary>
        /// <param name="transaction"></param>
        public void ProcessTransaction(TransactionDto transaction)
        {
            // Called once per dispatch, before any handler runs.
            transaction.NewAttempt();

            switch (transaction.TransactionType)
            {
                case TransactionType.AUTH_PURCHASE:
                    //We don't have the card at this point of the transaction so we need to set the card belongs to properties again.
                    transaction.CardSwipes.ForEach((x) => { GetCardDataType(x); });

                    // The stored-value check comes before the amount check, so a stored-value
                    // purchase is sent even when the grand total is zero.
                    if (transaction.IsStoredValue())
                    {
                        this.StoredValuePurchase(transaction);
                    }
                    else if (transaction.GetGrandTotal() > 0)
                    {
                        this.CreditSale(transaction);
                    }
                    else
                    {
                        // A grand total of zero or less succeeds locally with no gateway call,
                        // using the current Unix time in seconds as TransactionId.
                        transaction.TransactionId = new DateTimeOffset(DateTime.Now).ToUnixTimeSeconds().ToString();
                        transaction.TransactionResult = "SUCCESS - Zero amount transaction " + transaction.TransactionId;
                        transaction.Status = CreditHandlerTransactionStatus.SUCCESS;

                        // As in CreditSale, a reload's zero-amount sale writes no sale rows.
                        if (transaction.ReloadAmount == 0)
                        {
                            transaction.SaveSalesToDB();
                        }

                        transaction.SaveToDb();
                    }
                    break;

                // If they pass in a Card with no Balance
                case TransactionType.BALANCE_INQUIRY:
                    // Card classification is not repeated for this type, and the lookup uses the
                    // stored-value card number directly.
                    StoredValueAccountDetails(transaction);
                    break;

                // Stored Value Reload
                case TransactionType.RELOAD:
                    this.StoredValueLoad(transaction);
                    break;

                case TransactionType.REDEEM_PROMO_CODE:
                    this.StoredValueRedeemPromoCode(transaction);
                    break;

                //There are two steps involved in lookup account and register token to confirm a loaylty card.
                case TransactionType.REGISTER_TOKEN:
                    // Local only; it depends on StoredValueInfo already being present on the
                    // transaction.
                    this.RegisterToken(transaction);
                    break;

                case TransactionType.UNREGISTER_TOKEN:
                    this.UnregisterToken(transaction);
                    break;

                case TransactionType.REVERSAL:
                    //We don't have the card at this point of the transaction so we need to set the card belongs to properties again.
                    transaction.CardSwipes.ForEach((x) => { GetCardDataType(x); });

                    // Reversals re-classify swipes first so that IsStoredValue chooses between the
                    // stored-value and card reversal paths.
                    if (transaction.IsStoredValue())
                    {
                        this.StoredValueReversal(transaction);
                    }
                    else
                    {
                        this.CreditReversal(transaction);
                    }

                    break;

                default:
                    logger.Error("Heartland - Transaction Type: " + transaction.TransactionType.ToString() + " - is unknown");
                    // An unknown type fails and is saved immediately, without any request.
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    transaction.SaveToDb();
                    break;
            }

            //If all the above cases haven't changed the status then change it to submitted
            if (transaction.Status == CreditHandlerTransactionStatus.PROCESSING)
            {
                // Handlers that change nothing leave PROCESSING in place, for example a card
                // reload still waiting on its credit transaction or a verify with no credit swipe.
                // Those transactions become SUBMITTED and are saved here.
                transaction.Status = CreditHandlerTransactionStatus.SUBMITTED;
                transaction.SaveToDb();
            }
        }

        /// <summary>
        /// TalveNo - Supports PromotionCodes
        /// </summary>
        /// <returns></returns>
        public bool HasPromotionCodes()
        {
            // Constant capability flag, independent of configuration.
            return true;
        }

        /// <summary>
        /// Towards Accessibility - Stored Value requires a fingerprint
        /// </summary>
        /// <returns></returns>
        public bool HasFingerprint()
        {
            // Constant capability flag, independent of configuration.
            return true;
        }

        /// <summary>
        /// Suppports automatially batching/settling offline pending transactions
        /// </summary>
        /// <returns></returns>
        public bool HasOfflineCC()
        {
            // Constant capability flag. It does not read the configured offlineCC value used by
            // StoredValueLoad.
            return true;
        }

        /// <summary>
        /// Supports NFC/Contactless Cards
        /// </summary>
        /// <returns></returns>
        public bool HasNFC()
        {
            // Constant. Every card request here tags contactless swipes as NFC in the track data.
            return true;
        }

        /// <summary>
        /// Heartland Device Drivens Card Reader type CreditSale is needed to avoid extra costs to the Merchant.
        /// </summary>
        /// <returns></returns>
        public bool DeviceDriven()
        {
            // Constant false, independent of configuration.
            return false;
        }

        /// <summary>
        /// Stored Value account type isn't anonymous some kiosks may have to restrict the account management view
        /// </summary>
        /// <returns></returns>
        public bool HasAccountManagement()
        {
            // Constant capability flag, independent of configuration.
            return true;
        }


    }
}
