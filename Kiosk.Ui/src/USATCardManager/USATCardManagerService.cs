using AlertService;
using ConfigurationService;
using CreditHandler;
using Kiosk.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using NLog;
using SessionService;
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace USATCardManager
{
    /// <summary>
    /// Posts each registration as JSON (the CardRegistration properties, CommunicationType by name)
    /// to CreditHandler.USAT.CardRegistrationUri. A 2xx answer is SUCCESS and any other ERROR, each
    /// with the Message of the JSON answer; no answer within CreditHandler.TransactionTimeoutSeconds
    /// is TIMEOUT. An ERROR also becomes a CardRegistrationFailure alert.
    /// </summary>
    public class USATCardManagerService : iUSATCardManagerService
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private iAlertService alertService;
        private iConfigurationService configurationService;

        public event EventHandler<CardRegistrationResult> RegistrationSubmitted;

        public USATCardManagerService(iAlertService alertService, iConfigurationService configurationService)
        {
            this.alertService = alertService;
            this.configurationService = configurationService;
        }

        public void RegisterNewCard(CardRegistration registration)
        {
            Task.Run(async () => RegistrationSubmitted?.Invoke(this, await Submit(registration)));
        }

        /// <summary>
        /// The settings are read at each registration, so a changed address applies at once.
        /// </summary>
        private async Task<CardRegistrationResult> Submit(CardRegistration registration)
        {
            var configuration = (KioskConfiguration)configurationService;
            var usatConfiguration = USATExtensions.LoadConfigProperties(new USATConfiguration(), configuration);
            var result = new CardRegistrationResult();
            try
            {
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(configuration.CreditHandlerTransactionTimeoutSeconds) })
                {
                    var content = new StringContent(JsonConvert.SerializeObject(registration, new StringEnumConverter()), Encoding.UTF8, "application/json");
                    var response = await client.PostAsync(usatConfiguration.CardRegistrationUri, content);
                    var text = await response.Content.ReadAsStringAsync();
                    result.RegistrationResult = response.IsSuccessStatusCode ? RegistrationResult.SUCCESS : RegistrationResult.ERROR;
                    result.Message = (string)JObject.Parse(text)["Message"] ?? response.ReasonPhrase;
                }
            }
            catch (TaskCanceledException)
            {
                result.RegistrationResult = RegistrationResult.TIMEOUT;
                result.Message = "No answer from " + usatConfiguration.CardRegistrationUri;
            }
            catch (Exception ex)
            {
                result.RegistrationResult = RegistrationResult.ERROR;
                result.Message = ex.GetBaseException().Message;
            }

            // Only the last four digits of the card are logged or alerted.
            string card = registration.CardNumber?.Substring(Math.Max(0, registration.CardNumber.Length - 4));
            logger.Info($"USATCardManagerService RegisterNewCard - card ending {card}: {result.RegistrationResult} {result.Message}");
            if (result.RegistrationResult == RegistrationResult.ERROR)
            {
                alertService.CreateNewAlert("CardRegistrationFailure", $"Card ending {card}: {result.Message}");
            }
            return result;
        }
    }
}
