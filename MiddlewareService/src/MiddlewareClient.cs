using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using NLog;

namespace MiddlewareService
{
    /// <summary>
    /// HTTP/JSON client of the back-office middleware API. Paths are relative to the base address
    /// (the Middleware.MiddlewareUri setting) and every request carries the API key in the
    /// X-Api-Key header. A call that fails returns false or null and never throws; an HTTP 401
    /// also raises Unauthorized.
    /// </summary>
    public class MiddlewareClient
    {
        public const string API_KEY_HEADER = "X-Api-Key";

        public event EventHandler Unauthorized;

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private HttpClient client;
        private string uri;

        public MiddlewareClient(string uri, string apiKey)
        {
            this.uri = uri;
            try
            {
                // The base address must end in "/" so the relative paths below are appended to its
                // path instead of replacing its last segment.
                if (!uri.EndsWith("/"))
                {
                    uri += "/";
                }
                this.client = new HttpClient();
                this.client.BaseAddress = new Uri(uri);
                this.client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                if (!string.IsNullOrEmpty(apiKey))
                {
                    this.client.DefaultRequestHeaders.Add(API_KEY_HEADER, apiKey);
                }
            }
            catch (Exception e)
            {
                // Without a usable address every call below fails and returns false or null.
                this.client = null;
                logger.Error(e, "MiddlewareClient - Invalid Middleware Uri '" + this.uri + "'");
            }
        }

        #region Heartbeats
        /// <summary>
        /// The answer's body, empty or a JSON object such as {"Command":"DataSync"}, is returned in
        /// payload.
        /// </summary>
        public bool Heartbeat(string name, out string payload)
        {
            payload = Send(HttpMethod.Post, EquipmentPath(name, "heartbeat"), null);
            return payload != null;
        }

        /// <summary>
        /// Heartbeat of a payment terminal (UPT1000) on behalf of the kiosk.
        /// </summary>
        public bool Heartbeat(string serialNumber, string ipAddress)
        {
            return Send(HttpMethod.Post, "terminals/" + Escape(serialNumber) + "/heartbeat", new { IpAddress = ipAddress }) != null;
        }
        #endregion

        public ProvisionResponseDTO PostProvision(ProvisionRequestDTO request)
        {
            return Read<ProvisionResponseDTO>(Send(HttpMethod.Post, "provision", request));
        }

        public bool MetadataUpdate(string name, MetadataDTO metadata)
        {
            return Send(HttpMethod.Put, EquipmentPath(name, "metadata"), metadata) != null;
        }

        #region Downloads
        public List<ProductDTO> GetProducts(string name)
        {
            return Read<List<ProductDTO>>(Send(HttpMethod.Get, EquipmentPath(name, "products"), null));
        }

        public List<DisplayogramDTO> GetDisplayograms(string name)
        {
            return Read<List<DisplayogramDTO>>(Send(HttpMethod.Get, EquipmentPath(name, "displayograms"), null));
        }

        public WeatherDTO GetWeather(string name)
        {
            return Read<WeatherDTO>(Send(HttpMethod.Get, EquipmentPath(name, "weather"), null));
        }

        public List<AdvertisementDTO> GetAdvertisements(string name)
        {
            return Read<List<AdvertisementDTO>>(Send(HttpMethod.Get, EquipmentPath(name, "advertisements"), null));
        }

        public DataFileDTO GetFile(string name, string guid)
        {
            return Read<DataFileDTO>(Send(HttpMethod.Get, EquipmentPath(name, "files/" + Escape(guid)), null));
        }
        #endregion

        #region Uploads
        public bool PostSales(string name, List<SaleDTO> sales)
        {
            return Send(HttpMethod.Post, EquipmentPath(name, "sales"), sales) != null;
        }

        public bool PostReloads(string name, List<ReloadDTO> reloads)
        {
            return Send(HttpMethod.Post, EquipmentPath(name, "reloads"), reloads) != null;
        }

        public bool PostCashCollection(string name, CollectionDTO collection)
        {
            return Send(HttpMethod.Post, EquipmentPath(name, "collections"), collection) != null;
        }

        public bool PostMessages(string name, List<MessageDTO> messages)
        {
            return Send(HttpMethod.Post, EquipmentPath(name, "messages"), messages) != null;
        }

        public bool PostEvents(string name, List<EventDTO> events)
        {
            return Send(HttpMethod.Post, EquipmentPath(name, "events"), events) != null;
        }
        #endregion

        #region Helpers
        private static string EquipmentPath(string name, string resource)
        {
            return "equipment/" + Escape(name) + "/" + resource;
        }

        private static string Escape(string value)
        {
            return Uri.EscapeDataString(value ?? string.Empty);
        }

        /// <summary>
        /// Sends one request with body as JSON (none when null) and returns the answer's body, an
        /// empty string when it has none, or null when the call failed: no address, no connection,
        /// or a status other than 2xx. A 401 raises Unauthorized before returning null.
        /// </summary>
        private string Send(HttpMethod method, string path, object body)
        {
            string retVal = null;
            try
            {
                if (this.client == null)
                {
                    logger.Error("MiddlewareClient - " + method + " " + path + " not sent: no valid Middleware Uri");
                    return null;
                }

                using (var request = new HttpRequestMessage(method, path))
                {
                    if (body != null)
                    {
                        request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                    }
                    using (var response = this.client.SendAsync(request).GetAwaiter().GetResult())
                    {
                        var content = response.Content == null ? string.Empty : response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        if (response.IsSuccessStatusCode)
                        {
                            retVal = content ?? string.Empty;
                        }
                        else
                        {
                            logger.Error(string.Format("MiddlewareClient - {0} {1}{2} answered {3} {4} {5}",
                                method, this.client.BaseAddress, path, (int)response.StatusCode, response.ReasonPhrase, content));
                            if (response.StatusCode == HttpStatusCode.Unauthorized)
                            {
                                OnUnauthorized();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "MiddlewareClient - " + method + " " + this.uri + " " + path + " failed");
            }
            return retVal;
        }

        /// <summary>
        /// Reads an answer's JSON; null for a failed call, an empty answer or JSON that does not fit.
        /// </summary>
        private static T Read<T>(string json) where T : class
        {
            T retVal = null;
            if (!string.IsNullOrEmpty(json))
            {
                try
                {
                    retVal = JsonConvert.DeserializeObject<T>(json);
                }
                catch (Exception e)
                {
                    logger.Error(e, "MiddlewareClient - Unreadable " + typeof(T).Name + " answer: " + json);
                }
            }
            return retVal;
        }

        private void OnUnauthorized()
        {
            try
            {
                if (this.Unauthorized != null)
                {
                    this.Unauthorized(this, EventArgs.Empty);
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "MiddlewareClient - An Unauthorized handler threw");
            }
        }
        #endregion
    }
}
