using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Serialization;

namespace CreditHandler.HeartlandPorticoService
{
    /// <summary>
    /// The Portico gateway's one operation, DoTransaction, over SOAP 1.2 (see SoapHttpClient):
    /// the Body holds element RequestElement in Namespace (XmlSerializer of PosRequest), the
    /// answer's Body element ResponseElement in Namespace (XmlSerializer of PosResponse).
    /// </summary>
    public class PosGatewayInterfaceClient : SoapHttpClient
    {
        public const string Namespace = "http://Hps.Exchange.PosGateway";
        public const string Action = "DoTransaction";
        public const string RequestElement = "PosRequest";
        public const string ResponseElement = "PosResponse";

        private static readonly XmlSerializer requestSerializer = new XmlSerializer(typeof(PosRequest), new XmlRootAttribute(RequestElement) { Namespace = Namespace });
        private static readonly XmlSerializer responseSerializer = new XmlSerializer(typeof(PosResponse), new XmlRootAttribute(ResponseElement) { Namespace = Namespace });

        public PosGatewayInterfaceClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
        }

        public PosResponse DoTransaction(PosRequest request)
        {
            return Post(Action,
                writer => requestSerializer.Serialize(writer, request),
                reader => (PosResponse)responseSerializer.Deserialize(reader));
        }
    }
}
