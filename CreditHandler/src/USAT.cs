/*
 * Connects the kiosk's card reader and stored-value accounts to a remote SOAP payment service.
 * Balance inquiries, sales, reloads, token registration and batching each build a client with
 * GetClient from the credential of one terminal type, then record the request text, the response
 * XML and a status on the TransactionDto. ProcessTransaction is the entry point: it starts an
 * attempt and dispatches by TransactionType, most handler paths save the transaction themselves,
 * and a status still PROCESSING afterwards becomes SUBMITTED. The constructor reads the reader's
 * manufacturer to fix the serial prefix and reader type used on card-swipe calls, loads
 * USATConfiguration, and starts ProcessUpdates on a long-running task. That background loop shares
 * the credential objects with the handlers and writes the reader serial and any new password into
 * them, so later requests pick those values up.
 */
using CreditHandler.EPortConnectService;
using DeviceService.Devices;
using Kiosk.Configuration;
using Kiosk.Database;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CreditHandler
{
    public class USAT : iCreditHandlerClient
    {
        /// <summary>
        /// Shared by every instance; NLog names it after this class.
        /// </summary>
        public static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Scheduler for the ProcessUpdates task. TaskScheduler.Default runs it on the thread pool,
        /// and the LongRunning option hints that it should get a dedicated thread.
        /// </summary>
        private static TaskScheduler scheduler = TaskScheduler.Default;
        /// <summary>
        /// Display name for the stored-value program. The constructor sets "More" unless the
        /// configuration supplies a non-empty name.
        /// </summary>
        public string StoredValueName { get; private set; }

        /// <summary>
        /// Cancelling this token ends the ProcessUpdates loop and cuts its waits short. It is also
        /// passed to StartNew, so a cancel before the task begins keeps it from running at all.
        /// </summary>
        private CancellationTokenSource cts = new CancellationTokenSource();

        /// <summary>
        /// Kept because USATConfiguration.Save writes credential changes back through this kiosk
        /// configuration.
        /// </summary>
        KioskConfiguration configuration;
        /// <summary>
        /// Loaded once in the constructor. Its USATCredentials list is read by every request and
        /// changed in place by ProcessUpdates.
        /// </summary>
        USATConfiguration usatConfiguration;

        /// <summary>
        /// Entry-type codes sent as the entry-type argument of the card-info, charge and replenish
        /// calls. Swipe or contactless is chosen from CardData.Contactless, and token calls use
        /// ENTRY_TYPE_TOKEN.
        /// </summary>
        private const string ENTRY_TYPE_SWIPE = "S";
        private const string ENTRY_TYPE_CONTACTLESS = "C";
        private const string ENTRY_TYPE_TOKEN = "K";
        private const string ENTRY_TYPE_MANUAL = "N";
        /// <summary>
        /// Result code passed with chargeEncrypted, chargePlain and batch.
        /// </summary>
        private const string TRAN_RESULT_SUCCESS = "S";
        private const string TRAN_RESULT_CANCELLED = "C";
        /// <summary>
        /// Prefixes put in front of the reader serial to form the device serial on card-swipe
        /// terminal calls. The constructor picks one by manufacturer.
        /// </summary>
        private const string MAGTEK_SERIAL_NUMBER_PREFIX = "K3MT";
        private const string IDTECH_SERIAL_NUMBER_PREFIX = "K3IDT";
        private const string INGENICO_SERIAL_NUMBER_PREFIX = "K3IG";
        /// <summary>
        /// Attribute strings passed as the last argument of the charge calls, chosen by
        /// transaction.Offline.
        /// </summary>
        private const string TRAN_ATTR_OFFLINE_FALSE = "offline=false";
        private const string TRAN_ATTR_OFFLINE_TRUE = "offline=true";
        /// <summary>
        /// Empty unless the constructor matched a manufacturer. It is prepended to the credential's
        /// serial in every card-swipe request.
        /// </summary>
        private string serialNumberPrefix;
        /// <summary>
        /// Reader serial as the device reports it. It stays null for an unrecognized manufacturer,
        /// and the empty check in ProcessUpdates then keeps it out of the credential.
        /// </summary>
        private string serialNumber;
        /// <summary>
        /// CardReaderType value sent as the reader-type argument of encrypted calls. It stays 0
        /// when the manufacturer matches no case.
        /// </summary>
        int ReaderType;

        /// <summary>
        /// Used only in the constructor, to identify the manufacturer and serial.
        /// </summary>
        private DeviceService.Devices.iMagneticStripeReader msr;

        /// <summary>
        /// Receives authorization failures. The string its OnAuthorizationFailure returns is what
        /// gets logged as the error.
        /// </summary>
        iCreditHandlerService creditHandlerService;

        public USAT(
            DeviceService.Devices.iMagneticStripeReader msr,
            iCreditHandlerService creditHandlerService,
            KioskConfiguration configuration)
        {
            this.msr = msr;
            this.creditHandlerService = creditHandlerService;
            this.configuration = configuration;
            // The prefix defaults to empty, so a reader from any other manufacturer yields device
            // serials with no prefix.
            this.serialNumberPrefix = string.Empty;

            // The two cases read the serial differently: the first uses the manufacturing serial
            // and the second the plain serial. Any other manufacturer string matches no case,
            // which leaves serialNumber null and ReaderType 0.
            switch (msr.GetManufacturer())
            {
                case "Ingenico":
                    this.serialNumber = msr.GetMfgSerialNumber();
                    this.serialNumberPrefix = INGENICO_SERIAL_NUMBER_PREFIX;
                    this.ReaderType = (int)CardReaderType.EPORTCONNECT_READER_RP350X;
                    break;
                case "Magtek":
                    this.serialNumber = msr.GetSerialNumber();
                    this.serialNumberPrefix = MAGTEK_SERIAL_NUMBER_PREFIX;
                    this.ReaderType = (int)CardReaderType.EPORTCONNECT_READER_MAGTEK_EDYNAMO;
                    break;
            }

            // The logged serial always comes from GetSerialNumber, so for the first case it may
            // differ from the serialNumber stored above.
            logger.Info("CreditHandlerClient USAT starting up Setting Up " + this.serialNumberPrefix + msr.GetSerialNumber());
            // This must run before the task below starts, because ProcessUpdates iterates the
            // credentials loaded here.
            this.usatConfiguration = USATExtensions.LoadConfigProperties(new USATConfiguration(), configuration);
            StoredValueName = "More";
            if (!string.IsNullOrEmpty(usatConfiguration.StoredValueName))
            {
                StoredValueName = usatConfiguration.StoredValueName;
            }

            // The task handle is not kept. The loop runs until cts is cancelled, and exceptions
            // inside it are caught one credential at a time.
            var task = Task.Factory.StartNew(
                () => { ProcessUpdates(); },
                cts.Token,
                TaskCreationOptions.LongRunning,
                scheduler);
        }

        /// <summary>
        /// Builds a new SOAP client for the first credential whose TerminalType matches. It returns
        /// null when no credential matches or construction throws, and logs both cases. Callers
        /// invoke through client?., so a null client gives a null response, and using that response
        /// then throws into the caller's own catch.
        /// </summary>
        public EPortConnectService.ec2PortTypeClient GetClient(USATTerminalType terminalType)
        {
            EPortConnectService.ec2PortTypeClient client = null;
            try
            {
                // If several credentials share a terminal type, the earliest in the list wins. A
                // null USATCredentials list throws here and is caught below.
                var cred = usatConfiguration.USATCredentials.Where(x => x.TerminalType == terminalType).FirstOrDefault();
                if (cred != null)
                {
                    // Buffer and message size limits are raised to int.MaxValue so that large
                    // responses are not rejected by the default quotas.
                    HttpsTransportBindingElement httpsBinding = new HttpsTransportBindingElement();
                    httpsBinding.MaxBufferSize = int.MaxValue;
                    httpsBinding.MaxReceivedMessageSize = int.MaxValue;
                    // Messages use SOAP 1.2 with MTOM encoding. The encoding element comes before
                    // the transport element because CustomBinding requires the transport last.
                    MtomMessageEncodingBindingElement messageEncodingBindingElement = new MtomMessageEncodingBindingElement() { MessageVersion = MessageVersion.Soap12 };
                    CustomBinding binding = new CustomBinding(messageEncodingBindingElement, httpsBinding);
                    EndpointAddress endPointAddress = new EndpointAddress(cred.Uri);
                    // ServicePointManager.SecurityProtocol is process-wide, so this limits every
                    // later HTTPS connection in the process to TLS 1.2, not just this client.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                    client = new EPortConnectService.ec2PortTypeClient(binding, endPointAddress);
                    // Username and password are set on the client credentials and are also passed
                    // as explicit arguments to each service call below.
                    client.ClientCredentials.UserName.UserName = cred.Username;
                    client.ClientCredentials.UserName.Password = cred.Password;
                    // The certificate is built from the UTF-8 bytes of the Token text, when
                    // there is one.
                    if (!string.IsNullOrEmpty(cred.Token))
                    {
                        client.ClientCredentials.ClientCertificate.Certificate = new X509Certificate2(Encoding.UTF8.GetBytes(cred.Token));
                    }
                }
                else
                {
                    logger.Error($"USAT missing credentials necessary to connect to service");
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "An unhandled exception has occurred while Creating USAT client");
            }
            // A null here flows into the callers as a null response.
            return client;
        }

        /// <summary>
        /// Background loop started by the constructor. After a one-second delay it sends
        /// processUpdates for each usable credential, then waits a day, until cts is cancelled.
        /// Each credential has its own try/catch, so one failure does not skip the rest or end the
        /// loop.
        /// </summary>
        public void ProcessUpdates()
        {
            // Sleep for one second after startup
            cts.Token.WaitHandle.WaitOne(new TimeSpan(0, 0, 1));

            // Cancellation is checked once per daily cycle. A cancel during a wait ends that wait
            // early, and the check then exits.
            while (!cts.IsCancellationRequested)
            {
                foreach (USATCredential credential in usatConfiguration.USATCredentials)
                {
                    try
                    {
                        // Only these two terminal types are sent processUpdates. A credential of
                        // any other type falls to the else branch and logs the missing-fields
                        // error every cycle.
                        var terminalsWithUsernames = new[]
                                        {
                                                USATTerminalType.CARDSWIPE_PROXIMITY,
                                                USATTerminalType.ECOMMERCE
                                        };

                        // Keeps the card-swipe credential's serial in step with the attached
                        // reader: on a mismatch it overwrites the serial and saves the
                        // configuration. The empty check keeps an unrecognized reader, whose
                        // serial is null, from blanking the stored serial.
                        if (credential.TerminalType == USATTerminalType.CARDSWIPE_PROXIMITY
                            && !string.IsNullOrEmpty(this.serialNumber) && credential.SerialNumber != this.serialNumber)
                        {
                            credential.SerialNumber = this.serialNumber;
                            this.usatConfiguration.Save(this.configuration);
                        }

                        // The call is made only when username, password and serial are all
                        // non-empty.
                        if (terminalsWithUsernames.Contains(credential.TerminalType)
                            && !string.IsNullOrEmpty(credential.Username)
                            && !string.IsNullOrEmpty(credential.Password)
                            && !string.IsNullOrEmpty(credential.SerialNumber))
                        {
                            // A null client here makes client.processUpdates throw, and the catch
                            // below logs it.
                            var client = GetClient(credential.TerminalType);

                            // For the card-swipe terminal the device serial is the prefix plus the
                            // stored serial, so "K3MT" and "12345" give "K3MT12345". ECOMMERCE
                            // sends its serial as stored.
                            var deviceSerial = credential.TerminalType == USATTerminalType.CARDSWIPE_PROXIMITY ? serialNumberPrefix + credential.SerialNumber : credential.SerialNumber;

                            var response = client.processUpdates(credential.Username, credential.Password, deviceSerial, 0, 2, string.Empty, string.Empty, string.Empty);

                            // A return code of 5 is treated as the normal outcome and only logged
                            // as info. Any other code is reported through OnAuthorizationFailure.
                            if (response.returnCode != 5)
                            {
                                logger.Error(this.creditHandlerService.OnAuthorizationFailure($"Process Updates: Failure return code = {(USATReturnCodeType)response.returnCode}({response.returnCode}), message = {response.returnMessage}, terminal = {response.serialNumber}"));
                            }
                            else
                            {
                                logger.Info($"Process Updates: return code = {(USATReturnCodeType)response.returnCode}({response.returnCode}), message = {response.returnMessage}, terminal = {response.serialNumber}");
                            }

                            // A non-empty newPassword replaces the password in the shared
                            // credential, so the next GetClient call and request use it, and the
                            // configuration is saved at once.
                            if (!string.IsNullOrEmpty(response.newPassword))
                            {
                                logger.Info($"USAT ProcessUpdates New Username/Password Detected on {credential.TerminalType}:{deviceSerial} - updating config");

                                if (!string.IsNullOrEmpty(response.newPassword))
                                {
                                    credential.Password = response.newPassword;
                                }

                                this.usatConfiguration.Save(this.configuration);
                            }
                        }
                        else
                        {
                            logger.Error("Missing required fields in USAT credential for ProcessUpdates");
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, "An Unhandled exception occurred in USAT ProcessUpdates");
                    }
                }
                // Process Updates needs to be called once per day per terminal
                cts.Token.WaitHandle.WaitOne(new TimeSpan(1, 0, 0, 0));
            }
        }

        /// <summary>
        /// Balance inquiry. For a card it uses the first StoredValue (MORE card) swipe with the card-swipe
        /// terminal; for a token it uses the ECOMMERCE terminal. On success it fills
        /// StoredValueInfo with the card id, balance, attributes and consumerId. The transaction is
        /// saved on every path except an exception, which is only logged.
        /// </summary>
        public void GetAccountInfo(TransactionDto transaction)
        {
            try
            {
                logger.Info($"USAT GetAccountInfo: Transaction: {transaction.TransactionId} Attempt: {transaction.NumberOfAttempts}");

                switch (transaction.TransactionMethod)
                {
                    case TransactionMethod.CARD:
                        {
                            // Only a swipe already typed StoredValue, for example by
                            // GetCardDataType, qualifies. A lone credit swipe leads to the
                            // null-swipe failure.
                            var cardData = transaction.CardSwipes.Where(cd => cd.CardType == CardType.StoredValue).FirstOrDefault();
                            if (cardData != null)
                            {
                                var client = GetClient(USATTerminalType.CARDSWIPE_PROXIMITY);
                                // If no card-swipe credential is configured this is null, and the
                                // next line throws into the catch.
                                var credential = usatConfiguration.USATCredentials.Where(x => x.TerminalType == USATTerminalType.CARDSWIPE_PROXIMITY).FirstOrDefault();

                                // Because credential was selected by CARDSWIPE_PROXIMITY, the
                                // condition holds whenever credential exists, so the prefix is
                                // applied.
                                var deviceSerial = credential.TerminalType == USATTerminalType.CARDSWIPE_PROXIMITY ? serialNumberPrefix + credential.SerialNumber : credential.SerialNumber;

                                // TransactionData keeps a readable record of the call. The serial,
                                // reader type name and track length are filled in, while
                                // credentials and track data appear only as their names.
                                transaction.TransactionData = $"EPortConnectService.getCardInfoEncrypted(Username, Password, {deviceSerial}, " +
                                    $"{(CardReaderType)ReaderType}, {(cardData?.Track2.Length ?? 0)}, " +
                                    $"storedValueCard?.Track2, storedValueCard?.KeySerialNumber, TRAN_RESULT_SUCCESS, string.Empty);";
                                // The encrypted track 2 and its key serial number go with the
                                // swipe entry type. The length argument is the Track2 string
                                // length, or 0 when it is absent.
                                var response = client?.getCardInfoEncrypted(credential.Username, credential.Password, deviceSerial, 
                                    ReaderType, cardData?.Track2.Length ?? 0,
                                    cardData?.Track2, cardData?.KeySerialNumber,
                                    ENTRY_TYPE_SWIPE, string.Empty);

                                // Appends rather than replaces, so the results of earlier attempts
                                // stay in TransactionResult.
                                transaction.TransactionResult += response.ToXml();
                                // A balance inquiry counts as successful on UCC_SUCCESS, whereas
                                // charges and reloads test UCC_APPROVED.
                                if (response.returnCode != (int)USATReturnCodeType.UCC_SUCCESS)
                                {
                                    // Escalation needs both the code and this exact message text.
                                    // An authentication-failure code with other wording is logged
                                    // as an ordinary failure.
                                    if (response.returnCode == (int)USATReturnCodeType.AUTHENTICATION_FAILURE && response.returnMessage == "Authentication failure")
                                    {
                                        // POTENTIALLY CRITICAL - Username/Password failure; this will almost certainly cause havoc until credentials are fixed
                                        logger.Error(this.creditHandlerService.OnAuthorizationFailure($"GetAccountInfo getCardInfoEncrypted: {(USATReturnCodeType)response.returnCode}({response.returnCode}) {response.returnMessage}, terminal = {response.serialNumber}"));
                                    }
                                    else
                                    {
                                        logger.Error($"GetAccountInfo getCardInfoEncrypted: ReturnCode Failure = {(USATReturnCodeType)response.returnCode}({response.returnCode}), message = {response.returnMessage}, terminal = {response.serialNumber}");
                                    }
                                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                                }
                                else
                                {
                                    logger.Info($"GetAccountInfo getCardInfoEncrypted: ReturnCode Success = {(USATReturnCodeType)response.returnCode}({response.returnCode}), message = {response.returnMessage}, terminal = {response.serialNumber}");

                                    // AccountId holds the service's numeric card id as text, and
                                    // Reload later parses it back with int.Parse.
                                    var accountInfo = new AccountInfo()
                                    {
                                        AccountId = response.cardId.ToString(),
                                        Balance = response.balanceAmount.ToCurrency(),
                                        Attributes = response.attributes.USATAttributesToDictionary()
                                    };

                                    // consumerId is added to the attributes because Reload reads
                                    // Attributes["consumerId"] and parses it as an int for its
                                    // replenish calls.
                                    accountInfo.Attributes.Add("consumerId", response.consumerId.ToString());

                                    transaction.StoredValueInfo = accountInfo;
                                    transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                                }
                            }
                            else
                            {
                                logger.Error($"USAT GetCardInfo was passed an null card swipe");
                                transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                            }

                            // Reached after success, a declined response and a missing swipe
                            // alike.
                            transaction.SaveToDb();
                            break;
                        }
                    case TransactionMethod.TOKEN:
                        {
                            if (transaction.Token != null)
                            {
                                // transaction.Token holds the XML that RegisterToken wrote, and
                                // ToUSATCardToken reads its CardId and Token back.
                                var credentialToken = transaction.Token.ToUSATCardToken();
                                // The service takes the token as "cardId|token", so CardId "42"
                                // and Token "A1B2" give "42|A1B2".
                                var userToken = credentialToken.CardId + "|" + credentialToken.Token;

                                var client = GetClient(USATTerminalType.ECOMMERCE);
                                // A missing ECOMMERCE credential is null here, and building
                                // TransactionData below then throws into the catch.
                                var credential = usatConfiguration.USATCredentials.Where(x => x.TerminalType == USATTerminalType.ECOMMERCE).FirstOrDefault();

                                transaction.TransactionData = $"EPortConnectService.getCardInfoPlain(Username, Password, " + 
                                    $"{credential.SerialNumber}, ID# {transaction.TokenIdentity}, ENTRY_TYPE_TOKEN, string.Empty";
                                // The ECOMMERCE serial is sent without the reader prefix, with
                                // plain token data instead of encrypted track data.
                                var response = client?.getCardInfoPlain(credential.Username, credential.Password, credential.SerialNumber, userToken, ENTRY_TYPE_TOKEN, string.Empty);

                                transaction.TransactionResult += response.ToXml();
                                // Same success test and failure handling as the card branch.
                                if (response.returnCode != (int)USATReturnCodeType.UCC_SUCCESS)
                                {
                                    if (response.returnCode == (int)USATReturnCodeType.AUTHENTICATION_FAILURE && response.returnMessage == "Authentication failure")
                                    {
                                        // POTENTIALLY CRITICAL - Username/Password failure; this will almost certainly cause havoc until credentials are fixed
                                        logger.Error(this.creditHandlerService.OnAuthorizationFailure($"GetAccountInfo getCardInfoPlain: {(USATReturnCodeType)response.returnCode}({response.returnCode}) {response.returnMessage}, terminal = {response.serialNumber}"));
                                    }
                                    else
                                    {
                                        logger.Error($"GetAccountInfo getCardInfoPlain: ReturnCode Failure = {(USATReturnCodeType)response.returnCode}({response.returnCode}), message = {response.returnMessage}, terminal = {response.serialNumber}");
                                    }
                                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                                }
                                else
                                {
                                    logger.Info($"GetAccountInfo getCardInfoPlain: ReturnCode Success = {(USATReturnCodeType)response.returnCode}({response.returnCode}), message = {response.returnMessage}, terminal = {response.serialNumber}");

                                    var accountInfo = new AccountInfo()
                                    {
                                        AccountId = response.cardId.ToString(),
                                        Balance = response.balanceAmount.ToCurrency(),
                                        Attributes = response.attributes.USATAttributesToDictionary()
                                    };

                                    accountInfo.Attributes.Add("consumerId", response.consumerId.ToString());

                                    transaction.StoredValueInfo = accountInfo;
                                    transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                                }
                            }
                            else
                            {
                                logger.Error($"USAT GetCardInfo was passed an null transaction Token (ID:{transaction.TokenIdentity})");
                                transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                            }
                            // Saved whether the token inquiry succeeded, was declined or had no
                            // token.
                            transaction.SaveToDb();

                            break;
                        }
                    default:
                        {
                            // Any method other than CARD or TOKEN ends here, CASH included.
                            logger.Error($"USAT GetAccountInfo was passed an invalid TransactionMethod ({transaction.TransactionMethod})");
                            transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                            transaction.SaveToDb();
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "USAT an unhandled exception has occurred while trying to GetCardInfo on Transaction:" + transaction.TransactionId);
            }
        }

        /// <summary>
        /// Charges the grand total, either against a swipe through the card-swipe terminal or
        /// against a registered token through the ECOMMERCE terminal. When the service asks for a
        /// resend with a new transaction id, this method replaces TransactionId and calls itself,
        /// so one call can send several charges. The innermost call sets the final status and
        /// saves.
        /// </summary>
        public void CreditSale(TransactionDto transaction)
        {
            try
            {
                // Computed at the start of every call, so a recursive retry reads it again after
                // TransactionId has been replaced.
                var tranId = transaction.GetUSATTransactionID();

                logger.Info($"USAT CreditSale: Transaction: {transaction.TransactionId} {transaction.TransactionMethod.ToString()} Attempt: {transaction.NumberOfAttempts}");
                switch (transaction.TransactionMethod)
                {
                    case TransactionMethod.CARD:
                        {
                            var client = GetClient(USATTerminalType.CARDSWIPE_PROXIMITY);
                            // A null credential makes the next line throw into the catch, which
                            // only logs.
                            var credential = usatConfiguration.USATCredentials.Where(x => x.TerminalType == USATTerminalType.CARDSWIPE_PROXIMITY).FirstOrDefault();
                            var deviceSerial = serialNumberPrefix + credential.SerialNumber;
                            // The amount is sent as an integer currency value from
                            // ToIntegerCurrency, the same conversion Reload uses.
                            var total = transaction.GetGrandTotal().ToIntegerCurrency();

                            // Unlike GetAccountInfo, this takes the first swipe of any CardType.
                            var cardData = transaction.CardSwipes.FirstOrDefault();

                            if (cardData != null)
                            {
                                // nameof yields the constants' names, for example
                                // "ENTRY_TYPE_SWIPE", and they are used only in the
                                // TransactionData text. The call below sends the constants'
                                // values.
                                var entryType = cardData.Contactless ? nameof(ENTRY_TYPE_CONTACTLESS) : nameof(ENTRY_TYPE_SWIPE);
                                var offline = transaction.Offline ? nameof(TRAN_ATTR_OFFLINE_TRUE) : nameof(TRAN_ATTR_OFFLINE_FALSE);
                                transaction.TransactionData = $"EPortConnectService.chargeEncryptedRequest({credential.Username}, password, {deviceSerial}, {tranId}, {total}, " +
                                    $"{(CardReaderType)ReaderType}, {cardData.Track2.Length}, cardData.Track2, cardData.KeySerialNumber, {entryType}, TRAN_RESULT_SUCCESS, string.Empty, {offline});";
                                // Track2 is read here without a null check, so a swipe with no
                                // Track2 throws into the catch before anything is saved.
                                var response = client?.chargeEncrypted(credential.Username, credential.Password, deviceSerial, tranId, total, ReaderType, cardData.Track2.Length, cardData.Track2, cardData.KeySerialNumber,
                                    cardData.Contactless ? ENTRY_TYPE_CONTACTLESS : ENTRY_TYPE_SWIPE,
                                    TRAN_RESULT_SUCCESS, string.Empty, transaction.Offline ? TRAN_ATTR_OFFLINE_TRUE : TRAN_ATTR_OFFLINE_FALSE);

                                transaction.TransactionResult += response.ToXml();
                                // Any code other than UCC_APPROVED ends up here. The branches are
                                // tested in order, so a resend instruction takes precedence over
                                // an authentication failure.
                                if (response.returnCode != (int)USATReturnCodeType.UCC_APPROVED)
                                {
                                    // A retry needs both the resend action code and a non-zero
                                    // newTranId. A resend with id 0 falls through to the branches
                                    // below.
                                    if (response.actionCode == (int)USATActionCodeType.ACTION_CODE_RESEND_WITH_NEW_TRAN_ID && response.newTranId != 0)
                                    {
                                        logger.Info($"USAT actionCode set to 1/TRUE - New transactionId detected, attempting retry using TransactionId: {response.newTranId}");
                                        transaction.TransactionId = response.newTranId.ToString();
                                        // The nested call appends its own response and does its
                                        // own saving, and this frame saves nothing after it
                                        // returns. Nothing limits the depth, so each further
                                        // resend answer adds another level.
                                        CreditSale(transaction);
                                    }
                                    else if (response.returnCode == (int)USATReturnCodeType.AUTHENTICATION_FAILURE && response.returnMessage == "Authentication failure")
                                    {
                                        // POTENTIALLY CRITICAL - Username/Password failure; this will almost certainly cause havoc until credentials are fixed
                                        logger.Error(this.creditHandlerService.OnAuthorizationFailure($"CreditSale chargeEncrypted: {(USATReturnCodeType)response.returnCode}({response.returnCode}) {response.returnMessage}, terminal = {response.serialNumber}"));
                                        transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                                        transaction.SaveToDb();
                                    }
                                    else
                                    {
                                        logger.Error($"CreditSale chargeEncrypted: ReturnCode Failure {(USATReturnCodeType)response.returnCode}({response.returnCode}) {response.returnMessage}");
                                        // On an ordinary decline StoredValueInfo is replaced by an
                                        // AccountInfo that holds only the card id, discarding any
                                        // balance or attributes from an earlier inquiry.
                                        transaction.StoredValueInfo = new AccountInfo()
                                        {
                                            AccountId = response.cardId.ToString()
                                        };

                                        // The search covers the whole accumulated
                                        // TransactionResult, so a matching message from an earlier
                                        // attempt also sets InsufficientFunds.
                                        if (transaction.TransactionResult.Contains("Please replenish your MORE card"))
                                        {
                                            transaction.InsufficientFunds = true;
                                        }

                                        transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                                        transaction.SaveToDb();
                                    }
                                }
                                else
                                {
                                    logger.Info($"CreditSale chargeEncrypted: ReturnCode Success = {(USATReturnCodeType)response.returnCode}({response.returnCode}) {response.returnMessage}, terminal = {response.serialNumber}");
                                    var accountInfo = new AccountInfo()
                                    {
                                        AccountId = response.cardId.ToString(),
                                        Attributes = response.attributes.USATAttributesToDictionary(),
                                    };

                                    // TryGetValue overwrites the initial "0" either way, and
                                    // Balance is set only when the attribute exists.
                                    string adjustedBalanceAmount = "0";
                                    if (accountInfo.Attributes.TryGetValue("adjustedBalanceAmount", out adjustedBalanceAmount))
                                    {
                                        // long.Parse throws on a non-numeric value before any
                                        // status is set or anything is saved, and the catch below
                                        // only logs it.
                                        accountInfo.Balance = long.Parse(adjustedBalanceAmount).ToCurrency();
                                    }

                                    transaction.StoredValueInfo = accountInfo;
                                    transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                                    // Sales records are written first, then the transaction row.
                                    transaction.SaveSalesToDB();
                                    transaction.SaveToDb();
                                }
                            }
                            else
                            {
                                logger.Error("USAT CreditSale: Missing CardData - Failed");
                                transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                                transaction.SaveToDb();
                            }
                            break;
                        }
                    case TransactionMethod.TOKEN:
                        {
                            // On the token path the client and credential are fetched before the
                            // token check, so a missing ECOMMERCE credential throws into the catch
                            // even when the token is also missing.
                            var client = GetClient(USATTerminalType.ECOMMERCE);
                            var credential = usatConfiguration.USATCredentials.Where(x => x.TerminalType == USATTerminalType.ECOMMERCE).FirstOrDefault();

                            var total = transaction.GetGrandTotal().ToIntegerCurrency();

                            if (transaction.Token != null)
                            {
                                var credentialToken = transaction.Token.ToUSATCardToken();
                                // Here the offline value itself, not a constant name, goes into
                                // TransactionData.
                                var offline = transaction.Offline ? TRAN_ATTR_OFFLINE_TRUE : TRAN_ATTR_OFFLINE_FALSE;

                                // The description converts the integer total back with ToCurrency
                                // and formats it as currency, while the call sends the integer
                                // total itself.
                                transaction.TransactionData = $"EPortConnectService.chargePlain(Username, Password, {credential.SerialNumber}, {tranId}, {total.ToCurrency().ToString("c")}, " +
                                    $"ID# {transaction.TokenIdentity}, ENTRY_TYPE_TOKEN, TRAN_RESULT_SUCCESS, string.Empty, {offline});";

                                // The token is sent as "cardId|token", as in GetAccountInfo.
                                var response = client?.chargePlain(credential.Username, credential.Password, credential.SerialNumber, 
                                    tranId, total, credentialToken.CardId + "|" + credentialToken.Token, 
                                    ENTRY_TYPE_TOKEN, TRAN_RESULT_SUCCESS, string.Empty, offline);

                                transaction.TransactionResult += response.ToXml();
                                // The resend, authentication and decline handling repeats the card
                                // branch step for step.
                                if (response.returnCode != (int)USATReturnCodeType.UCC_APPROVED)
                                {
                                    if (response.actionCode == (int)USATActionCodeType.ACTION_CODE_RESEND_WITH_NEW_TRAN_ID && response.newTranId != 0)
                                    {
                                        logger.Info($"USAT actionCode set to 1/TRUE - New transactionId detected, attempting retry using TransactionId: {response.newTranId}");
                                        transaction.TransactionId = response.newTranId.ToString();
                                        // The nested call reads tranId again and saves on its own,
                                        // as on the card path.
                                        CreditSale(transaction);
                                    }
                                    else if (response.returnCode == (int)USATReturnCodeType.AUTHENTICATION_FAILURE && response.returnMessage == "Authentication failure")
                                    {
                                        // POTENTIALLY CRITICAL - Username/Password failure; this will almost certainly cause havoc until credentials are fixed
                                        logger.Error(this.creditHandlerService.OnAuthorizationFailure($"CreditSale chargeEncrypted: {(USATReturnCodeType)response.returnCode}({response.returnCode}) {response.returnMessage}, terminal = {response.serialNumber}"));
                                        transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                                        transaction.SaveToDb();
                                    }
                                    else
                                    {
                                        logger.Error($"CreditSale chargeEncrypted: ReturnCode Failure {(USATReturnCodeType)response.returnCode}({response.returnCode}) {response.returnMessage}");
                                        transaction.StoredValueInfo = new AccountInfo()
                                        {
                                            AccountId = response.cardId.ToString()
                                        };

                                        // As on the card path, this searches every response
                                        // appended so far.
                                        if (transaction.TransactionResult.Contains("Please replenish your MORE card"))
                                        {
                                            transaction.InsufficientFunds = true;
                                        }

                                        transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                                        transaction.SaveToDb();
                                    }
                                }
                                else
                                {
                                    logger.Info($"Authorize Purchase: return code = {(USATReturnCodeType)response.returnCode}({response.returnCode}), message = {response.returnMessage}, terminal = {response.serialNumber}");

                                    var accountInfo = new AccountInfo()
                                    {
                                        AccountId = response.cardId.ToString(),
                                        Attributes = response.attributes.USATAttributesToDictionary()
                                    };

                                    string adjustedBalanceAmount = "0";
                                    if (accountInfo.Attributes.TryGetValue("adjustedBalanceAmount", out adjustedBalanceAmount))
                                    {
                                        // A non-numeric adjustedBalanceAmount throws here before
                                        // status is set, and the catch below only logs it.
                                        accountInfo.Balance = long.Parse(adjustedBalanceAmount).ToCurrency();
                                    }

                                    transaction.StoredValueInfo = accountInfo;
                                    transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                                    // Sales rows are written before the transaction row, as on the
                                    // card path.
                                    transaction.SaveSalesToDB();
                                    transaction.SaveToDb();
                                }
                            }
                            else
                            {
                                // A token sale with no Token fails without calling the service.
                                logger.Error("CreditSale Sale: Missing Token - Failure");
                                transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                                transaction.SaveToDb();
                            }
                            break;
                        }
                    default:
                        {
                            // CASH and any other method are not charged here and are marked as
                            // failed.
                            logger.Error($"CreditSale - Failure - Unknown TransactionMethod {transaction.TransactionMethod}");
                            transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                            transaction.SaveToDb();
                            break;
                        }
                }
            }
            catch (System.Exception ex)
            {
                // Only logs. Status and the stored record keep whatever they held before the
                // exception.
                logger.Error(ex, "USAT an unhandled exception has occurred while trying to ChargeEncrypted on Transaction:" + transaction.TransactionId);
            }
        }

        /// <summary>
        /// Adds ReloadAmount to a stored-value account. CARD and TOKEN pay with a credit swipe
        /// through replenishEncrypted, and CASH uses replenishCash. Both need the account id and
        /// consumer id that GetAccountInfo leaves in StoredValueInfo, and the cash path can look
        /// them up from a stored-value swipe. A resend answer retries through recursion, as in
        /// CreditSale.
        /// </summary>
        public void Reload(TransactionDto transaction)
        {
            try
            {
                var tranId = transaction.GetUSATTransactionID();

                logger.Info($"USAT Reload - Transaction: {transaction.TransactionId} {transaction.TransactionMethod.ToString()} Attempt: {transaction.NumberOfAttempts}");
                switch (transaction.TransactionMethod)
                {
                    case TransactionMethod.CARD:
                    // TOKEN shares the card path, so a token reload still needs a credit swipe and
                    // uses the card-swipe terminal. The token itself is not sent.
                    case TransactionMethod.TOKEN:
                        // Required because the account id and consumer id come from
                        // StoredValueInfo.
                        if (transaction.StoredValueInfo != null)
                        {
                            var client = GetClient(USATTerminalType.CARDSWIPE_PROXIMITY);
                            var credential = usatConfiguration.USATCredentials.Where(x => x.TerminalType == USATTerminalType.CARDSWIPE_PROXIMITY).FirstOrDefault();
                            var deviceSerial = serialNumberPrefix + credential.SerialNumber;

                            // A Sale with one line item for ReloadAmount is attached before the
                            // service call, so it is on the transaction whatever the outcome.
                            // GrandTotal equals the item price.
                            transaction.Sale = new Sale()
                            {
                                TransactionDate = DateTime.Now,
                                PaymentTypeId = PaymentType.CREDIT_CARD,
                                GrandTotal = transaction.ReloadAmount,
                                SaleItems = new List<SaleItem>()
                                {
                                    new SaleItem()
                                    {
                                        Price = transaction.ReloadAmount,
                                        Quantity = 1,
                                        ProductName = "USAT - More Card Reload",
                                        ProductCode = "MoreCardReload"
                                    }
                                }
                            };

                            // The paying card must be a credit swipe (Credit). A stored-value
                            // card swiped alone reaches the "unable to determine" branch.
                            var cardData = transaction.CardSwipes.Where(x => x.CardType == CardType.Credit).FirstOrDefault();

                            if (cardData != null)
                            {
                                // Used only in the TransactionData text, as in CreditSale. The
                                // call sends the constants' values.
                                var entryType = cardData.Contactless ? nameof(ENTRY_TYPE_CONTACTLESS) : nameof(ENTRY_TYPE_SWIPE);

                                // Attributes["consumerId"] is already read while building this
                                // text, so a missing consumer id fails here, before any request.
                                transaction.TransactionData = $"EPortConnectService.replenishEncrypted(Username, Password, {deviceSerial}, {tranId}, " +
                                    $"{transaction.ReloadAmount.ToIntegerCurrency()}, {(CardReaderType)ReaderType}, {cardData?.Track2.Length ?? 0}, " +
                                    $"cardData?.Track2, cardData?.KeySerialNumber, {entryType}, " +
                                    $"{transaction.StoredValueInfo.AccountId}, {transaction.StoredValueInfo.Attributes["consumerId"]}, string.Empty);";

                                // AccountId and consumerId must parse as int or int.Parse throws
                                // into the catch. The amount uses ToIntegerCurrency, as CreditSale
                                // does.
                                var response = client?.replenishEncrypted(credential.Username, credential.Password, deviceSerial, tranId,
                                    transaction.ReloadAmount.ToIntegerCurrency(), ReaderType, cardData?.Track2.Length ?? 0,
                                    cardData?.Track2, cardData?.KeySerialNumber, cardData.Contactless ? ENTRY_TYPE_CONTACTLESS : ENTRY_TYPE_SWIPE,
                                    int.Parse(transaction.StoredValueInfo.AccountId), int.Parse(transaction.StoredValueInfo.Attributes["consumerId"]), string.Empty);

                                transaction.TransactionResult += response.ToXml();
                                if (response.returnCode != (int)USATReturnCodeType.UCC_APPROVED)
                                {
                                    // A retry needs the resend action code and a non-zero
                                    // newTranId, as in CreditSale.
                                    if (response.actionCode == (int)USATActionCodeType.ACTION_CODE_RESEND_WITH_NEW_TRAN_ID && response.newTranId != 0)
                                    {
                                        logger.Info($"USAT Reload - ActionCode set to 1/TRUE - New transactionId detected, attempting retry using TransactionId: {response.newTranId}");
                                        transaction.TransactionId = response.newTranId.ToString();
                                        // After the nested Reload returns, this frame still runs
                                        // the SaveToDb below, so the transaction is saved again
                                        // with the nested call's result.
                                        this.Reload(transaction);
                                    }
                                    else if (response.returnCode == (int)USATReturnCodeType.AUTHENTICATION_FAILURE && response.returnMessage == "Authentication failure")
                                    {
                                        // POTENTIALLY CRITICAL - Username/Password failure; this will almost certainly cause havoc until credentials are fixed
                                        logger.Error(this.creditHandlerService.OnAuthorizationFailure($"Reload replenishEncrypted: {(USATReturnCodeType)response.returnCode}({response.returnCode}) {response.returnMessage}, terminal = {response.serialNumber}"));
                                        // Status is set here, and the shared save after this block
                                        // persists it.
                                        transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                                    }
                                    else
                                    {
                                        logger.Error($"Reload replenishEncrypted: ReturnCode Failure {(USATReturnCodeType)response.returnCode}({response.returnCode}) {response.returnMessage}, terminal = {response.serialNumber}");
                                        // On a decline the stored account id is overwritten with
                                        // the card id the service returned.
                                        transaction.StoredValueInfo.AccountId = response.cardId.ToString();
                                        transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                                    }
                                }
                                else
                                {
                                    logger.Info($"Reload replenishEncrypted: ReturnCode Success {(USATReturnCodeType)response.returnCode}({response.returnCode}) {response.returnMessage}, terminal = {response.serialNumber}");
                                    // The new balance comes from replenishBalanceAmount. Reload
                                    // records are written before the transaction row.
                                    transaction.StoredValueInfo.Balance = response.replenishBalanceAmount.ToCurrency();
                                    transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                                    transaction.SaveReloadToDB();
                                }
                                // One save covers every response branch of the credit-paid reload.
                                transaction.SaveToDb();
                            }
                            else
                            {
                                // Reached when no Credit swipe is present, including when only a
                                // stored-value card was swiped.
                                logger.Error("USAT CC Reload - Unable to determine stored value type");
                                transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                                transaction.SaveToDb();
                            }
                        }
                        else
                        {
                            logger.Error("USAT CC Reload - Missing Stored Value Info - Failed");
                            transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                            transaction.SaveToDb();
                        }
                        break;
                    case TransactionMethod.CASH:
                        if (transaction.StoredValueInfo != null)
                        {
                            var client = GetClient(USATTerminalType.CARDSWIPE_PROXIMITY);
                            var credential = usatConfiguration.USATCredentials.Where(x => x.TerminalType == USATTerminalType.CARDSWIPE_PROXIMITY).FirstOrDefault();
                            var deviceSerial = serialNumberPrefix + credential.SerialNumber;
                            // Stays empty unless TryGetValue finds a consumerId or the lookup
                            // below sets one.
                            var consumerIdString = string.Empty;

                            // Cash reload can run without a prior inquiry. A StoredValue swipe lets
                            // it fetch the account and consumer ids on the spot.
                            if (string.IsNullOrEmpty(transaction.StoredValueInfo.AccountId) || !transaction.StoredValueInfo.Attributes.TryGetValue("consumerId", out consumerIdString))
                            {
                                logger.Warn($"USAT Reload Cash - missing required AccountId/ConsumerId - attempting to retreive via call to USAT");

                                // Because || short-circuits, an empty AccountId skips TryGetValue
                                // entirely. consumerIdString then stays empty even if the
                                // attribute exists, and it is taken from this lookup instead.
                                var cardData = transaction.CardSwipes.Where(cd => cd.CardType == CardType.StoredValue).FirstOrDefault();
                                if (cardData != null)
                                {
                                    // Unlike GetAccountInfo, a missing KeySerialNumber is sent as
                                    // an empty string. cardId and consumerId are copied straight
                                    // from the response.
                                    var cardInfoResponse = client?.getCardInfoEncrypted(credential.Username, credential.Password, deviceSerial, 
                                        ReaderType, cardData?.Track2.Length ?? 0,
                                        cardData?.Track2, cardData?.KeySerialNumber ?? string.Empty,
                                        ENTRY_TYPE_SWIPE, string.Empty);

                                    transaction.StoredValueInfo.AccountId = cardInfoResponse.cardId.ToString();
                                    // The chained assignment updates the attribute and the local
                                    // variable at once, so the check below sees the new consumer
                                    // id.
                                    transaction.StoredValueInfo.Attributes["consumerId"] = consumerIdString = cardInfoResponse.consumerId.ToString();
                                }
                                else
                                {
                                    // Without a stored-value swipe the ids stay missing, and the
                                    // check below routes the reload to the "Unable to determine"
                                    // failure.
                                    logger.Error("USAT Reload Cash - failed retreiving required AccountId/ConsumerId");
                                }
                            }

                            // Both ids are needed, because replenishCash takes them as ints.
                            if (!string.IsNullOrEmpty(transaction.StoredValueInfo.AccountId) && !string.IsNullOrEmpty(consumerIdString))
                            {
                                transaction.TransactionData = $"EPortConnectService.replenishCash(Username, Password, {deviceSerial}, {tranId}, " +
                                    $"{transaction.ReloadAmount.ToIntegerCurrency()}, {transaction.StoredValueInfo.AccountId}, {consumerIdString}, string.Empty);";

                                // A cash reload sends no card data, only the amount, account id
                                // and consumer id.
                                var response = client?.replenishCash(credential.Username, credential.Password, deviceSerial, tranId,
                                    transaction.ReloadAmount.ToIntegerCurrency(),
                                    int.Parse(transaction.StoredValueInfo.AccountId), int.Parse(consumerIdString), string.Empty);

                                transaction.TransactionResult += response.ToXml();
                                if (response.returnCode != (int)USATReturnCodeType.UCC_APPROVED)
                                {
                                    if (response.actionCode == (int)USATActionCodeType.ACTION_CODE_RESEND_WITH_NEW_TRAN_ID && response.newTranId != 0)
                                    {
                                        logger.Info($"USAT actionCode set to 1/TRUE - New transactionId detected, attempting retry using TransactionId: {response.newTranId}");
                                        transaction.TransactionId = response.newTranId.ToString();
                                        // As on the credit path, the nested call saves, and this
                                        // frame then saves again below.
                                        this.Reload(transaction);
                                    }
                                    else if (response.returnCode == (int)USATReturnCodeType.AUTHENTICATION_FAILURE && response.returnMessage == "Authentication failure")
                                    {
                                        // POTENTIALLY CRITICAL - Username/Password failure; this will almost certainly cause havoc until credentials are fixed
                                        logger.Error(this.creditHandlerService.OnAuthorizationFailure($"Reload replenishEncrypted: {(USATReturnCodeType)response.returnCode}({response.returnCode}) {response.returnMessage}, terminal = {response.serialNumber}"));
                                        transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                                    }
                                    else if (response.returnCode == 0 && response.returnMessage == "Temporary processing issue Please try again")
                                    {
                                        // A return code of 0 with that exact message leaves Status
                                        // untouched. If it was PROCESSING, ProcessTransaction
                                        // turns it into SUBMITTED after the save below.
                                        logger.Warn($"USAT Temporary processing issue. Please try again - TransactionId:{transaction.Id} ReloadAmount:{transaction.ReloadAmount}");
                                    }
                                    else
                                    {
                                        logger.Error($"Reload replenishCash: ReturnCode Failure = {(USATReturnCodeType)response.returnCode}({response.returnCode}) {response.returnMessage}, terminal = {response.serialNumber}");
                                        // As on the credit path, the returned card id replaces the
                                        // stored account id.
                                        transaction.StoredValueInfo.AccountId = response.cardId.ToString();
                                        transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                                    }
                                }
                                else
                                {
                                    logger.Info($"Reload replenishCash: ReturnCode Success = {(USATReturnCodeType)response.returnCode}({response.returnCode}) {response.returnMessage}, terminal = {response.serialNumber}");
                                    // Reload records are written before the transaction row, as on
                                    // the credit path.
                                    transaction.StoredValueInfo.Balance = response.replenishBalanceAmount.ToCurrency();
                                    transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                                    transaction.SaveReloadToDB();
                                }
                                // One save covers all four response branches of the cash reload.
                                transaction.SaveToDb();
                            }
                            else
                            {
                                logger.Error("USAT Cash Reload - Unable to determine stored value type");
                                transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                                transaction.SaveToDb();
                            }
                        }
                        else
                        {
                            logger.Error("USAT Cash Reload - Missing Stored Value Info - Failed");
                            transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                            transaction.SaveToDb();
                        }
                        break;
                    default:
                        // Methods other than CARD, TOKEN and CASH are rejected without a service
                        // call.
                        logger.Error($"USAT Reload - Failure - Unknown TransactionMethod {transaction.TransactionMethod}");
                        transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                        transaction.SaveToDb();
                        break;
                }
            }
            catch (Exception ex)
            {
                // Only logs. Any Sale or status set before the exception stays on the object but
                // is not saved here.
                logger.Error(ex, "USAT an unhandled exception has occurred while trying to Reload account on Transaction:" + transaction.TransactionId);
            }
        }

        /// <summary>
        /// Sends each transaction to batch on the card-swipe terminal, in list order, with a
        /// separate try/catch for each. A failing entry is marked FAILURE and saved, and the loop
        /// moves on. An empty list does nothing.
        /// </summary>
        public void BatchTransactions(List<TransactionDto> transactions)
        {
            foreach (TransactionDto transaction in transactions)
            {
                try
                {
                    // A new client and credential lookup are made for every transaction. A missing
                    // credential throws on the next line and marks that entry failed.
                    var client = GetClient(USATTerminalType.CARDSWIPE_PROXIMITY);
                    var credential = usatConfiguration.USATCredentials.Where(x => x.TerminalType == USATTerminalType.CARDSWIPE_PROXIMITY).FirstOrDefault();
                    var deviceSerial = serialNumberPrefix + credential.SerialNumber;

                    // The batch amount uses the same integer conversion as CreditSale.
                    var total = transaction.GetGrandTotal().ToIntegerCurrency();

                    var tranId = transaction.GetUSATTransactionID();

                    // The log names the username and password arguments rather than printing their
                    // values.
                    logger.Info($"EPortConnectService.EC2Response response = client?.batch(Username, Password, {deviceSerial}, {tranId}, {total}, TRAN_RESULT_SUCCESS, string.Empty, string.Empty)");
                    var response = client?.batch(credential.Username, credential.Password, deviceSerial, tranId, total, TRAN_RESULT_SUCCESS, string.Empty, string.Empty);

                    // A batch entry counts as successful on UCC_SUCCESS, not UCC_APPROVED. A null
                    // response from a null client throws here into the catch.
                    if (response.returnCode != (int)USATReturnCodeType.UCC_SUCCESS)
                    {
                        logger.Error("USAT Batch: RES_FAILED - AddToBatch Failed");
                        transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    }
                    else
                    {
                        logger.Info($"BatchResponse - {response.returnCode} {response.returnMessage}");
                        transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                    }

                    // Saved on both success and failure.
                    transaction.SaveToDb();
                }
                catch (Exception ex)
                {
                    // An exception for one entry does not stop the remaining entries.
                    logger.Error(ex, "USAT an unhandled exception has occurred while trying to BatchTransactions on Transaction:" + transaction.TransactionId);
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    transaction.SaveToDb();
                }
            }
        }

        /// <summary>
        /// Dispatches one transaction by its TransactionType and then makes sure an unchanged
        /// PROCESSING status is turned into SUBMITTED and saved.
        /// </summary>
        public void ProcessTransaction(TransactionDto transaction)
        {
            // Runs on every call, including when a transaction is processed again.
            transaction.NewAttempt();

            switch (transaction.TransactionType)
            {
                case TransactionType.AUTH_PURCHASE:
                    // Only a strictly positive total is charged. A zero or negative total takes
                    // the local success path with no service call.
                    if (transaction.GetGrandTotal() > 0M)
                    {
                        CreditSale(transaction);
                    }
                    else
                    {
                        // With no service call, TransactionId is set to the current Unix time in
                        // seconds, written as a decimal string.
                        transaction.TransactionId = $"{new DateTimeOffset(DateTime.Now).ToUnixTimeSeconds()}";
                        transaction.TransactionResult = $"SUCCESS - Zero amount transaction {transaction.TransactionId}";
                        transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                        // Sales rows are written only when ReloadAmount is zero. The transaction
                        // row is saved either way.
                        if (transaction.ReloadAmount == 0M)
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
                    Reload(transaction);
                    break;
                case TransactionType.REGISTER_TOKEN:
                    RegisterToken(transaction);
                    break;
                case TransactionType.UNREGISTER_TOKEN:
                    UnregisterToken(transaction);
                    break;
                // Reversals are refused and saved as failures.
                case TransactionType.REVERSAL:
                    logger.Error($"USAT - TransactionType: {transaction.TransactionType.ToString()} is unsupported");
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    transaction.SaveToDb();
                    break;
                default:
                    logger.Error($"USAT - TransactionType: {transaction.TransactionType.ToString()} is unknown");
                    transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                    transaction.SaveToDb();
                    break;
            }

            // Catches handlers that return with the status still PROCESSING, for example
            // RegisterToken without a stored-value swipe or the cash reload's temporary-issue
            // reply, when the status was PROCESSING beforehand.
            if (transaction.Status == CreditHandlerTransactionStatus.PROCESSING)
            {
                transaction.Status = CreditHandlerTransactionStatus.SUBMITTED;
                transaction.SaveToDb();
            }
        }

        /// <summary>
        /// Tokenizes a StoredValue (MORE card) swipe on the ECOMMERCE terminal. The token is stored on the
        /// transaction as XML of cardId and token hex, which is the form ToUSATCardToken reads
        /// back. With no StoredValueInfo or no StoredValue swipe, nothing is saved and the status
        /// stays PROCESSING.
        /// </summary>
        private void RegisterToken(TransactionDto transaction)
        {
            try
            {
                // The client and credential are fetched first. A missing ECOMMERCE credential
                // throws on the next line into the catch, which marks the transaction FAILURE and
                // saves it.
                var client = GetClient(USATTerminalType.ECOMMERCE);
                var credential = usatConfiguration.USATCredentials.Where(x => x.TerminalType == USATTerminalType.ECOMMERCE).FirstOrDefault();
                string deviceSerial = credential.SerialNumber;
                if (transaction.StoredValueInfo != null)
                {
                    // Only a swipe typed StoredValue can be tokenized here.
                    var cardData = transaction.CardSwipes.Where(x => x.CardType == CardType.StoredValue).FirstOrDefault();
                    if (cardData != null)
                    {
                        // Each registration gets the id from GetUSATTransactionID and sends it
                        // with the tokenize request.
                        var tranId = transaction.GetUSATTransactionID();

                        // Expects a billingPostalCode attribute in StoredValueInfo, both for this
                        // text and for the call below.
                        transaction.TransactionData = $"EPortConnectService.tokenizeEncrypted(Username, Password, {deviceSerial}, {tranId}, " +
                            $"{(CardReaderType)ReaderType}, {cardData?.Track2.Length ?? 0}, cardData?.Track2, cardData?.KeySerialNumber, " +
                            $"{transaction.StoredValueInfo.Attributes["billingPostalCode"]}, string.Empty, string.Empty)";

                        // Encrypted track data and the reader type are sent as in GetAccountInfo,
                        // but through the ECOMMERCE terminal with its serial as stored.
                        var response = client?.tokenizeEncrypted(credential.Username, credential.Password, deviceSerial, tranId, ReaderType, cardData?.Track2.Length ?? 0,
                            cardData?.Track2, cardData?.KeySerialNumber, transaction.StoredValueInfo.Attributes["billingPostalCode"], string.Empty, string.Empty);

                        transaction.TransactionResult += response.ToXml();
                        // Tokenizing counts as successful only on UCC_APPROVED.
                        if (response.returnCode != (int)USATReturnCodeType.UCC_APPROVED)
                        {
                            transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                            // TOKENIZE_NOT_SUPPORTED gets a more detailed log line. Either failure
                            // leaves Status at FAILURE.
                            if (response.returnCode == (int)USATReturnCodeType.TOKENIZE_NOT_SUPPORTED)
                            {
                                logger.Error($"USAT Tokenize: {tranId} {response.returnCode} {response.returnMessage} Failed - Most likely your ECOMMERCE Terminal doesn't have the tokenize profile template added - Contact USAT for resolution");
                            }
                            else
                            {
                                logger.Error($"USAT Tokenize: {tranId} {response.returnCode} {response.returnMessage} Failed");
                            }
                        }
                        else
                        {
                            logger.Info($"USAT Tokenize: {tranId} {response.returnCode} {response.returnMessage} Success");

                            // The card id is stored as text, and UnregisterToken later parses it
                            // with int.Parse.
                            var token = new USATCardToken()
                            {
                                Token = response.tokenHex,
                                CardId = response.cardId.ToString()
                            };

                            transaction.Token = token.ToXml();
                            transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                        }
                        // Saved after both success and failure, but only on paths that reached the
                        // service.
                        transaction.SaveToDb();
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "USAT an unhandled exception has occurred while trying to RegisterToken on Transaction:" + transaction.TransactionId);
                // Any exception, including a missing credential or attribute, marks the
                // transaction failed and saves it.
                transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                transaction.SaveToDb();
            }
        }

        /// <summary>
        /// Removes a registered token at the ECOMMERCE terminal, using the card id and token read
        /// back from transaction.Token. Nothing is sent or saved when StoredValueInfo is null or
        /// ToUSATCardToken returns null.
        /// </summary>
        private void UnregisterToken(TransactionDto transaction)
        {
            try
            {
                var client = GetClient(USATTerminalType.ECOMMERCE);
                var credential = usatConfiguration.USATCredentials.Where(x => x.TerminalType == USATTerminalType.ECOMMERCE).FirstOrDefault();
                string deviceSerial = credential.SerialNumber;
                if (transaction.StoredValueInfo != null)
                {
                    // Reads the XML that RegisterToken stored back into CardId and Token.
                    var cardToken = transaction.Token.ToUSATCardToken();

                    if (cardToken != null)
                    {
                        // tranId is used only in the log lines, not in the untokenize request.
                        var tranId = transaction.GetUSATTransactionID();

                        transaction.TransactionData = $"EPortConnectService.EC2Response response = client?.untokenize(Username, Password, {deviceSerial}, {cardToken.CardId}, " +
                            $"Token, string.Empty)";

                        // CardId must parse as an int, otherwise int.Parse throws into the catch.
                        // The token is passed on its own, not in the "cardId|token" form the
                        // charge calls use.
                        var response = client?.untokenize(credential.Username, credential.Password, deviceSerial, int.Parse(cardToken.CardId), cardToken.Token, string.Empty);
                        // Unlike the other handlers, this replaces TransactionResult instead of
                        // appending to it.
                        transaction.TransactionResult = response.ToXml();
                        // Both UCC_APPROVED and return code 3 count as success, and any other code
                        // is a failure.
                        if (!new List<int>() { (int)USATReturnCodeType.UCC_APPROVED, 3 }.Contains(response.returnCode))
                        {
                            logger.Error($"USAT Tokenize: {tranId} {response.returnCode} {response.returnMessage} Failed");
                            transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                        }
                        else
                        {
                            logger.Info($"USAT Tokenize: {tranId} {response.returnCode} {response.returnMessage} Success");
                            transaction.Status = CreditHandlerTransactionStatus.SUCCESS;
                        }
                        // Saved after success and failure alike.
                        transaction.SaveToDb();
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "USAT an unhandled exception has occurred while trying to GetCardInfo on Transaction:" + transaction.TransactionId);
                transaction.Status = CreditHandlerTransactionStatus.FAILURE;
                // Any exception, for example a non-numeric CardId, marks the transaction failed
                // and saves it.
                transaction.SaveToDb();
            }
        }

        /// <summary>
        /// Sorts a swipe into StoredValue (MORE card) or Credit using the six characters after the first one
        /// of the masked track. For example, ";639621…" gives "639621", a MORE card. The match is
        /// exact string equality, so "6396**" only matches those literal characters.
        /// </summary>
        public void GetCardDataType(CardData cardData)
        {
            // The candidate prefixes are compared as whole six-character strings.
            var moreCardBins = new List<string>() { "639621", "639600", "6396**" };
            try
            {
                // A null or empty masked track only logs, and CardType keeps its previous value.
                if (!string.IsNullOrEmpty(cardData.Track2Masked))
                {
                    // Substring(1) skips the first character and Take(6) takes at most six, so a
                    // short track gives a shorter string that cannot match. For example ";6396"
                    // gives "6396", which is Credit, and a one-character track gives "", also
                    // Credit.
                    if (moreCardBins.Contains(new string(cardData.Track2Masked.Substring(1).Take(6).ToArray())))
                    {
                        cardData.CardType = CardType.StoredValue;
                    }
                    else
                    {
                        cardData.CardType = CardType.Credit;
                    }
                }
                else
                {
                    logger.Error("USAT Attempt to get Card Type failed for Card Swipe - No valid payment information entered");
                }
            }
            catch (Exception ex)
            {
                // A null cardData throws on the first check and ends up here, with nothing
                // changed.
                logger.Error(ex, "An unhandled exception has occurred while deterimining Card Type");
            }
        }

        /// <summary>
        /// No barcode is treated as a payment: the answer is false for any input, null included.
        /// </summary>
        public bool IsBarcodePayment(string barcode)
        {
            return false;
        }

        /// <summary>
        /// Fixed capability answers follow. Barcode payments and promotion codes are reported as
        /// unavailable.
        /// </summary>
        public bool HasBarcodePayment()
        {
            return false;
        }

        public bool HasPromotionCodes()
        {
            return false;
        }

        /// <summary>
        /// Fingerprint support is reported as available.
        /// </summary>
        public bool HasFingerprint()
        {
            return true;
        }

        /// <summary>
        /// Offline credit is reported as unavailable, although the charge calls still pass the
        /// transaction's Offline flag as an attribute.
        /// </summary>
        public bool HasOfflineCC()
        {
            return false;
        }

        /// <summary>
        /// NFC is reported as available, which matches CreditSale and Reload sending
        /// ENTRY_TYPE_CONTACTLESS for contactless swipes.
        /// </summary>
        public bool HasNFC()
        {
            return true;
        }

        /// <summary>
        /// Returns false, so this client does not report itself as device driven.
        /// </summary>
        public bool DeviceDriven()
        {
            return false;
        }

        /// <summary>
        /// Account management is reported as available. It is backed by GetAccountInfo, Reload and
        /// the token registration methods.
        /// </summary>
        public bool HasAccountManagement()
        {
            return true;
        }
    }
}
