/*
 * Handles card payments through a Nayax terminal, and stored-value card balances and reloads
 * through the Nayax Lynx REST API. ProcessTransaction marks each attempt offline and routes it by
 * type: purchases with a positive total go to the terminal, while balance inquiries and reloads go
 * over HTTP. HTTP calls share one lazily created HttpClient and must be built by GetClientRequest,
 * which sets the base uri and fetches a bearer token before each request. A terminal purchase
 * blocks the calling thread on two AutoResetEvents that the terminal's event handlers signal. Its
 * flags and result live in fields, so purchases on one instance must not overlap.
 */
using DeviceService.Devices;
using DTO;
using Kiosk.Configuration;
using Kiosk.Database;
using NLog;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;

namespace CreditHandler
{
    public class Nayax : iCreditHandlerClient
    {
        private iNayaxTerminal nayaxTerminal;
        private KioskConfiguration configuration;
        private readonly Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Bearer token from the last successful GetToken; a failed token request leaves the
        /// previous value in place.
        /// </summary>
        private string token;
        private DateTime tokenExpiration;
        private AutoResetEvent terminal;
        private AutoResetEvent session;
        private bool transactionResult;
        private string uri;
        /// <summary>
        /// Both flags are set to true at the start of each purchase and are cleared only by the
        /// terminal's events, so a flag that is still true when checked means that event has not
        /// arrived.
        /// </summary>
        private bool timedOut;
        private bool sessionTimedOut;
        private int timeout;
        private int sessionTimeout;
        /// <summary>
        /// Created on the first GetClientRequest and kept for the life of the instance.
        /// </summary>
        private HttpClient client = null;
        public string StoredValueName { get; private set; }

        #region Constructors

        public Nayax(iNayaxTerminal nayaxTerminal, KioskConfiguration configuration)
        {
            this.nayaxTerminal = nayaxTerminal;
            this.configuration = configuration;
            StoredValueName = "Nayax";
            terminal = new AutoResetEvent(false);
            session = new AutoResetEvent(false);
            tokenExpiration = DateTime.MinValue;
            if (uri != null && !uri.EndsWith("/"))
            {
                uri += "/";
            }
            // The configured timeouts are in seconds and get a minimum before they are converted
            // to milliseconds. A session setting of 45 gives 45000, while 10 gives the 30000
            // minimum; the terminal timeout has a 15-second minimum in the same way.
            sessionTimeout = (configuration.NayaxTerminalSessionTimeout < 30) ? 30000 : configuration.NayaxTerminalSessionTimeout * 1000;
            timeout = (configuration.NayaxTerminalTimeout < 15) ? 15000 : configuration.NayaxTerminalTimeout * 1000;
        }

        #endregion

        /// <summary>
        /// Gets HttpRequestMessage object configured for Authorization with the Nayax Lynx Rest Api
        /// </summary>
        /// <param name="method"></param>
        /// <param name="action">Path at end of url</param>
        /// <param name="query">Optional list of parameters to append to url string</param>
        /// <returns></returns>
        public HttpRequestMessage GetClientRequest(HttpMethod method, string action, Dictionary<string, string> query = null)
        {
            HttpRequestMessage request = null;
            try
            {
                if (client == null)
                {
                    // ServicePointManager settings are process-wide, so they affect every
                    // connection the process makes, not just this client.
                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                    System.Net.ServicePointManager.DnsRefreshTimeout = (int)TimeSpan.FromMinutes(1).TotalMilliseconds;
                    client = new HttpClient(new HttpClientHandler
                    {
                        AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate

                    });
                }
                // The url is reread from configuration on every call, so a changed setting applies
                // to the next request. The trailing slash lets action be appended directly.
                uri = configuration.NayaxLynxUrl;
                if (!uri.EndsWith("/"))
                {
                    uri += "/";
                }
                string parameters = string.Empty;
                if (query != null && query.Count > 0)
                {
                    // FormUrlEncodedContent escapes the pairs, so CardCredit 12.5 and
                    // CreditChangeRemarks K1-cashReload become
                    // ?CardCredit=12.5&CreditChangeRemarks=K1-cashReload.
                    using (var formContent = new FormUrlEncodedContent(query))
                    {
                        parameters = "?" + formContent.ReadAsStringAsync().Result;
                    }
                }
                var url = new Uri(uri + action + parameters);
                logger.Info("Nayax Lynx GetClientRequest: " + uri + action + parameters);
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                request = new HttpRequestMessage(method, url);
                // A new token is fetched before every request and its return value is ignored, so
                // a failed fetch leaves the previous token, or none, in the header.
                GetToken();
                request.Headers.Add("Authorization", "Bearer " + token);
                request.Headers.Add("Accept", "application/json");
                System.Net.ServicePointManager.FindServicePoint(url).ConnectionLeaseTimeout = (int)TimeSpan.FromMinutes(1).TotalMilliseconds;
            }

            catch (Exception e)
            {
                logger.Error(e, "An unhandled exception occurred while creating a TalveNo request for " + configuration.NayaxLynxUrl + " on action:" + action);
            }
            // On any exception the result is null; callers then throw inside client.SendAsync and
            // land in their own catch.
            return request;
        }

        /// <summary>
        /// Needs client and uri to be set by a prior GetClientRequest; if it is called first, it
        /// throws and returns false. It posts the configured user, password and token id, and asks
        /// for an expiry twelve hours ahead in universal sortable format.
        /// </summary>
        public bool GetToken()
        {
            bool success = false;
            string action = "token/auth";
            try
            {
                logger.Info("Nayax Lynx GetToken: " + uri + action);

                var url = new Uri(uri + action);
                var request = new HttpRequestMessage(HttpMethod.Post, url);
                System.Net.ServicePointManager.FindServicePoint(url).ConnectionLeaseTimeout = (int)TimeSpan.FromMinutes(1).TotalMilliseconds;
                request.Headers.Add("Accept", "application/json");
                var newDto = new TokenRequestDto
                {
                    Usr = configuration.NayaxLynxUsername,
                    Pwd = configuration.NayaxLynxPassword,
                    ExpirationUTC = DateTime.UtcNow.AddHours(12).ToString("u"),
                    TokenId = configuration.NayaxLynxTokenId
                };
                request.Content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(newDto), Encoding.UTF8, "application/json");
                var task = client.SendAsync(request);
                task.Wait();
                var responseTask = task.Result.Content.ReadAsStringAsync();
                responseTask.Wait();
                // A non-success status leaves token and tokenExpiration as they were, but success
                // is still set below, because it only tracks whether an exception occurred.
                if (task.Result.IsSuccessStatusCode)
                {
                    TokenResponseDto tokenResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<TokenResponseDto>(responseTask.Result);
                    token = tokenResponse.Token;
                    // If the expiry fails to parse, TryParse leaves tokenExpiration at
                    // DateTime.MinValue.
                    if (!DateTime.TryParse(tokenResponse.ExpirationUTC, out tokenExpiration))
                    {
                        logger.Error("Unable to parse tokenExpiration");
                    }
                    else
                    {
                        tokenExpiration = tokenExpiration.ToUniversalTime();
                    }
                }
                success = true;
            }
            catch (Exception e)
            {
                logger.Error(e, "An unhandled exception occurred while attempting to obtain a Nayax token @ " + configuration.NayaxLynxUrl + " on action:" + action);
            }
            return success;
        }

        public void BatchTransactions(List<TransactionDto> transactions) { }

        /// <summary>
        /// Not Used in Device driven handler
        /// </summary>
        /// <param name="barcode"></param>
        /// <returns></returns>
        public bool IsBarcodePayment(string barcode)
        {
            return false;
        }

        /// <summary>
        /// Not Used in Device driven handler
        /// </summary>
        /// <returns></returns>
        public bool HasBarcodePayment()
        {
            return false;
        }

        public void GetCardDataType(CardData cardData)
        {
            // Every card read through this handler is classified as credit.
            cardData.CardType = DeviceService.Devices.CardType.Credit;
        }

        public void ProcessTransaction(TransactionDto transaction)
        {
            transaction.NewAttempt();
            transaction.Offline = true;
            switch (transaction.TransactionType)
            {
                case TransactionType.AUTH_PURCHASE:
                    // A zero or negative grand total never reaches the terminal. It is marked
                    // successful with a Unix-seconds id, and sales rows are written only when no
                    // reload amount is attached.
                    if (transaction.GetGrandTotal() > 0)
                    {
                        transaction.Sale.PaymentTypeId = PaymentType.CREDIT_CARD;
                        Purchase(transaction);
                    }
                    else
                    {
                        transaction.TransactionId = new DateTimeOffset(DateTime.Now).ToUnixTimeSeconds().ToString();
                        transaction.TransactionResult = "SUCCESS - Zero amount transaction " + transaction.TransactionId;
                        transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                        if(transaction.ReloadAmount == 0)
                        {
                            transaction.SaveSalesToDB();
                        }
                        transaction.SaveToDb();
                    }
                    break;
                case TransactionType.BALANCE_INQUIRY:
                    GetAccountInfo(transaction);
                    break;
                case TransactionType.RELOAD:
                    StoredValueLoad(transaction);
                    break;
                default:
                    logger.Error("Nayax - Transaction Type: " + transaction.TransactionType.ToString() + " - is unknown");
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    transaction.SaveToDb();
                    break;
            }
            // If the status is still PROCESSING after dispatch, for example after a reload with no
            // positive amount or a balance inquiry that threw, it is recorded as SUBMITTED.
            if (transaction.Status == CreditHandlerTransactionStatus.PROCESSING)
            {
                transaction.Status = CreditHandlerTransactionStatus.SUBMITTED;
                transaction.SaveToDb();
            }
        }

        /// <summary>
        /// Gets card and balance info using GetAttributes
        /// </summary>
        /// <param name="transaction"></param>
        private void GetAccountInfo(TransactionDto transaction)
        {
            try
            {
                var cardNumber = transaction.GetStoredValueCardNumber();
                var request = GetClientRequest(HttpMethod.Get, "cards/" + cardNumber + "/credit");
                var task = client.SendAsync(request);
                task.Wait();
                var resposneTask = task.Result.Content.ReadAsStringAsync();
                resposneTask.Wait();
                // The status code and body length are appended before the outcome is checked, so
                // failures are recorded too.
                transaction.TransactionResult += $"({(int)task.Result.StatusCode} {task.Result.ReasonPhrase}) Length:{resposneTask.Result.Length}";

                if (task.Result.IsSuccessStatusCode)
                {
                    // The body is read as a JSON object of decimal values. A response without a
                    // value key gives a balance of 0, since TryGetValue sets the out value to its
                    // default; a non-numeric value throws into the catch.
                    var dto = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, decimal>>(resposneTask.Result);
                    decimal balance = 0;
                    if (!dto.TryGetValue("value", out balance))
                    {
                        logger.Error("Unable to parse balance");
                    }
                    transaction.StoredValueInfo = new AccountInfo
                    {
                        AccountId = cardNumber,
                        Balance = balance,
                        Attributes = new Dictionary<string, string>() // We don't have any other attribute info available
                     };
                    logger.Info("GetAccountInfo Success: AccountId: " + cardNumber + " Balance: " + balance.ToString("c"));
                    transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                    transaction.SaveToDb();
                }

                else  // There was an error Getting account information
                {
                    logger.Error($"GetAccountInfo Error: ({task.Result.StatusCode} {task.Result.ReasonPhrase})");
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    transaction.SaveToDb();
                }
            }
            catch (Exception e)
            {
                // An exception is only logged here; the status is left for ProcessTransaction to
                // settle.
                logger.Error(e, "An unhandled exception has occurred while attempting to GetAccountInfo on Transaction: " + transaction.TransactionId);
            }
        }

        public void StoredValueLoad(TransactionDto transaction)
        {
            try
            {
                // A reload amount of zero or less does nothing, leaving status and
                // TransactionResult unchanged.
                if (transaction.ReloadAmount > 0)
                {
                    var cardNumber = transaction.GetStoredValueCardNumber();
                    Dictionary<string, string> queryParams = new Dictionary<string, string>
                    {
                        { "CardCredit", transaction.ReloadAmount.ToString(System.Globalization.CultureInfo.InvariantCulture) },
                        { "CreditChangeRemarks", configuration.Name + "-cashReload" }
                    };
                    var request = GetClientRequest(HttpMethod.Post, "cards/" + cardNumber + "/credit/add", queryParams);
                    var task = client.SendAsync(request);
                    task.Wait();
                    var resposneTask = task.Result.Content.ReadAsStringAsync();
                    resposneTask.Wait();
                    // Unlike the balance inquiry, this keeps the whole response body in
                    // TransactionResult.
                    transaction.TransactionResult += $"({(int)task.Result.StatusCode} {task.Result.ReasonPhrase}) {resposneTask.Result}";

                    if (task.Result.IsSuccessStatusCode)
                    {
                        var dto = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, decimal>>(resposneTask.Result);
                        decimal balance = 0;
                        if (!dto.TryGetValue("value", out balance))
                        {
                            logger.Error("Unable to parse balance");
                        }
                        logger.Info("Reload Success: AccountId: " + cardNumber + " New Available Balance: " + balance.ToString("c"));
                        transaction.StoredValueInfo = new AccountInfo
                        {
                            AccountId = cardNumber,
                            Balance = balance,
                            Attributes = new Dictionary<string, string>() // We don't have any other attribute info available
                        };
                        // Lynx answers no id, so each reload gets one of its own: SaveReloadToDB
                        // keeps one Reload row per id.
                        transaction.TransactionId = Guid.NewGuid().ToString();
                        transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                        transaction.SaveReloadToDB();
                        transaction.SaveToDb();
                    }

                    else  // There was an error Reloading a card
                    {
                        // The error body is parsed from its first brace, which skips any text the
                        // server puts before the JSON.
                        var error = Newtonsoft.Json.JsonConvert.DeserializeObject<DeclinedResponseDto>(resposneTask.Result.Substring(resposneTask.Result.IndexOf("{")));
                        logger.Error($"Heartland Reload Failure: ({(int)task.Result.StatusCode} {task.Result.ReasonPhrase})  {error.code}: {error.message}");
                        transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                        transaction.SaveToDb();
                    }
                }
                
            }
            catch (Exception e)
            {
                logger.Error(e, "StoredValueLoad Error - An unhandled exception has occurred while trying to reload a stored value card");
            }
        }

        private void Purchase(TransactionDto transaction)
        {
            // The result and both flags start out pessimistic and the handles are reset, so a
            // signal left over from an earlier purchase cannot end this purchase's waits early.
            transactionResult = false;
            timedOut = true;
            sessionTimedOut = true;
            terminal.Reset();
            session.Reset();
            // Handlers are attached before SaleSession, so an event raised as soon as the session
            // starts is not missed.
            nayaxTerminal.SessionBegin += NayaxTerminal_SessionBegin;
            nayaxTerminal.SaleTransactionCompleted += NayaxTerminal_SaleTransactionCompleted;
            nayaxTerminal.SaleSession(transaction.GetGrandTotal());
            // The completion wait starts only once a session has begun; if none begins in time,
            // the purchase fails without waiting on the terminal timeout. At worst the thread
            // blocks for sessionTimeout plus timeout, for example 30 s plus 15 s with the minimum
            // settings.
            session.WaitOne(sessionTimeout);
            if (!sessionTimedOut)
            {
                terminal.WaitOne(timeout);
            }
            // Handlers are detached before the result is read, so a late terminal event cannot
            // reach these fields after this point.
            nayaxTerminal.SaleTransactionCompleted -= NayaxTerminal_SaleTransactionCompleted;
            nayaxTerminal.SessionBegin -= NayaxTerminal_SessionBegin;
            if (transactionResult)
            {
                // The id comes from GenerateTimestamp because the completion event carries only a
                // success flag.
                transaction.TransactionId = transaction.GenerateTimestamp().ToString();
                transaction.TransactionResult = "SUCCESS " + transaction.GetGrandTotal().ToString("c");
                transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                transaction.SaveSalesToDB();
            }
            else
            {
                // The session is cancelled on every failure, including a declined sale. TIMED OUT
                // is added only when no completion event arrived, whether the session never began
                // or the sale did not finish in time.
                nayaxTerminal.CancelSession();
                transaction.TransactionResult = "FAILURE" + ((timedOut) ? " - TIMED OUT" : "");
                transaction.Status = CreditHandlerTransactionStatus.FAILURE;
            }
            transaction.SaveToDb();
        }

        private void NayaxTerminal_SessionBegin(object sender, EventArgs e)
        {
            // The flag is cleared before the handle is set, so the waiting thread wakes to it.
            sessionTimedOut = false;
            session.Set();
        }

        private void NayaxTerminal_SaleTransactionCompleted(object sender, bool transactionResult)
        {
            // The result is stored before the handle is set, so Purchase reads the terminal's
            // answer when it wakes.
            this.transactionResult = transactionResult;
            timedOut = false;
            terminal.Set();
        }

        /// <summary>
        /// The capability answers are fixed: this handler reports only device-driven operation and
        /// account management.
        /// </summary>
        public bool HasPromotionCodes()
        {
            return false;
        }

        public bool HasFingerprint()
        {
            return false;
        }

        public bool HasNFC()
        {
            return false;
        }

        public bool HasOfflineCC()
        {
            return false;
        }

        public bool DeviceDriven()
        {
            return true;
        }

        public bool HasAccountManagement()
        {
            return true;
        }
    }
}
