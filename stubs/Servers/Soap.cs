// Part of the stand-in servers (see ServerHost): the SOAP 1.2 envelope the SOAP stand-ins
// (PorticoApi, EPortApi) read and answer, as the kiosk's SoapHttpClient posts it.
using System;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace KioskServers
{
    public static class Soap
    {
        public static readonly XNamespace Envelope = "http://www.w3.org/2003/05/soap-envelope";

        /// <summary>
        /// The first element inside the request's Body, or null (with a Fault answered) when the
        /// request is not a SOAP envelope.
        /// </summary>
        public static XElement ReadBody(Exchange exchange)
        {
            XElement content = null;
            try
            {
                content = XDocument.Parse(exchange.ReadBody()).Root?.Element(Envelope + "Body")?.Elements().FirstOrDefault();
            }
            catch (XmlException)
            {
            }
            if (content == null)
            {
                Fault(exchange, "expected a SOAP 1.2 envelope with a Body");
            }
            return content;
        }

        public static void Respond(Exchange exchange, XElement content)
        {
            var envelope = new XElement(Envelope + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Envelope), new XElement(Envelope + "Body", content));
            exchange.Respond(200, envelope.ToString(SaveOptions.DisableFormatting), "application/soap+xml");
        }

        /// <summary>
        /// A Sender fault with HTTP 500, as a SOAP 1.2 server answers a request it cannot take.
        /// </summary>
        public static void Fault(Exchange exchange, string reason)
        {
            var envelope = new XElement(Envelope + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Envelope),
                new XElement(Envelope + "Body",
                    new XElement(Envelope + "Fault",
                        new XElement(Envelope + "Code", new XElement(Envelope + "Value", "soap:Sender")),
                        new XElement(Envelope + "Reason", new XElement(Envelope + "Text", new XAttribute(XNamespace.Xml + "lang", "en"), reason)))));
            exchange.Respond(500, envelope.ToString(SaveOptions.DisableFormatting), "application/soap+xml");
        }

        /// <summary>
        /// The text of child name, or null when it is missing.
        /// </summary>
        public static string Text(XElement element, XName name)
        {
            return element?.Element(name)?.Value;
        }
    }
}
