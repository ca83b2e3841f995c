// Part of the stand-in servers (see ServerHost): one request and its answer, with the reading
// and writing every stand-in needs.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace KioskServers
{
    public class Exchange
    {
        private readonly HttpListenerContext context;
        private string body;
        private bool answered;

        public Exchange(HttpListenerContext context, string path)
        {
            this.context = context;
            Path = path;
            Segments = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
        }

        public HttpListenerRequest Request
        {
            get { return context.Request; }
        }

        public string Method
        {
            get { return context.Request.HttpMethod; }
        }

        /// <summary>
        /// The request path after the handler's prefix, as sent (escaped).
        /// </summary>
        public string Path { get; private set; }

        /// <summary>
        /// Path split on "/", each segment unescaped.
        /// </summary>
        public string[] Segments { get; private set; }

        public string Header(string name)
        {
            return context.Request.Headers[name];
        }

        public string ReadBody()
        {
            if (body == null)
            {
                using (var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding ?? Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
            }
            return body;
        }

        /// <summary>
        /// The body as JSON, or null when it is empty or not JSON.
        /// </summary>
        public JToken ReadJson()
        {
            try
            {
                var text = ReadBody();
                return string.IsNullOrWhiteSpace(text) ? null : JToken.Parse(text);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        public void Respond(int status, string text = null, string contentType = "application/json")
        {
            if (answered)
            {
                return;
            }
            answered = true;
            var response = context.Response;
            try
            {
                response.StatusCode = status;
                var bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
                if (bytes.Length > 0)
                {
                    response.ContentType = contentType + "; charset=utf-8";
                }
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            finally
            {
                response.Close();
            }
        }

        public void RespondJson(JToken json)
        {
            Respond(200, json.ToString(Formatting.None));
        }
    }
}
