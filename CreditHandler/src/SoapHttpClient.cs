using System;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using System.Xml;

namespace CreditHandler
{
    /// <summary>
    /// Posts one SOAP 1.2 request, as the hand-written gateway clients send them: an envelope
    /// (namespace EnvelopeNamespace) whose Body holds the element the caller writes, POSTed with
    /// Content-Type "application/soap+xml; charset=utf-8; action=..." to the endpoint address as
    /// it is (http or https; the WCF binding's transport is not used, as Mono cannot bind https
    /// transport to an http address). The answer's first Body element goes to the caller's
    /// reader; a Fault, or an answer without a Body, throws. The binding gives only the timeout.
    /// </summary>
    public abstract class SoapHttpClient
    {
        public const string EnvelopeNamespace = "http://www.w3.org/2003/05/soap-envelope";

        private readonly Binding binding;
        private readonly EndpointAddress remoteAddress;

        protected SoapHttpClient(Binding binding, EndpointAddress remoteAddress)
        {
            this.binding = binding;
            this.remoteAddress = remoteAddress;
        }

        protected T Post<T>(string action, Action<XmlWriter> writeBody, Func<XmlReader, T> readBody)
        {
            var uri = remoteAddress.Uri;
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "POST";
            request.ContentType = $"application/soap+xml; charset=utf-8; action=\"{action}\"";
            request.Timeout = (int)binding.SendTimeout.TotalMilliseconds;

            using (var stream = request.GetRequestStream())
            using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
            {
                writer.WriteStartElement("soap", "Envelope", EnvelopeNamespace);
                writer.WriteStartElement("soap", "Body", EnvelopeNamespace);
                writeBody(writer);
                writer.WriteEndElement();
                writer.WriteEndElement();
            }

            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e) when (e.Response != null)
            {
                // A SOAP fault comes with HTTP 500; its body says why.
                response = (HttpWebResponse)e.Response;
            }

            using (response)
            using (var reader = XmlReader.Create(response.GetResponseStream()))
            {
                if (!reader.ReadToFollowing("Body", EnvelopeNamespace) || reader.IsEmptyElement)
                {
                    throw new Exception($"SOAP {action} to {uri}: ({(int)response.StatusCode} {response.StatusDescription}) no SOAP body in the answer");
                }

                reader.Read();
                reader.MoveToContent();
                if (reader.LocalName == "Fault" && reader.NamespaceURI == EnvelopeNamespace)
                {
                    throw new Exception($"SOAP {action} to {uri}: ({(int)response.StatusCode} {response.StatusDescription}) {reader.ReadOuterXml()}");
                }

                return readBody(reader);
            }
        }
    }
}
