/*
 * Calls go through SoapHttpClientProtocol.Invoke, which posts a wrapped document-literal request.
 * The wrapper element is the operation name in NAMESPACE, and the SOAPAction is NAMESPACE, a slash
 * and that name. The answer's return values come back as an object array, and each method casts
 * its first entry. The endpoint is the Url property, preset by the constructor.
 */
using System.ComponentModel;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml;

// SOAP 1.1 client of the municipal NFSeWS service, shaped as wsdl.exe makes one. Each operation takes
// the header and the data as text; those that return an XmlNode give the root element of the
// service's answer.
namespace proxy_abase
{
    [DesignerCategory("code")]
    [WebServiceBinding(Name = "NFSeWSSoap", Namespace = NFSeWS.NAMESPACE)]
    public class NFSeWS : SoapHttpClientProtocol
    {
        public const string NAMESPACE = "http://nfse.abase.com.br/NFSeWS";

        public NFSeWS()
        {
            // Default endpoint; assign Url after construction to call another server.
            Url = "http://testenfse.abase.com.br/webservice/nfsews.asmx";
        }

        [SoapDocumentMethod(NAMESPACE + "/RecepcionarLoteRps", RequestNamespace = NAMESPACE, ResponseNamespace = NAMESPACE, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public XmlNode RecepcionarLoteRps(string cabecalho, string dados)
        {
            // Index 0 is the operation's return value, and a value of another type makes the cast
            // throw InvalidCastException.
            return (XmlNode)Invoke("RecepcionarLoteRps", new object[] { cabecalho, dados })[0];
        }

        [SoapDocumentMethod(NAMESPACE + "/ConsultaLoteRps", RequestNamespace = NAMESPACE, ResponseNamespace = NAMESPACE, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public XmlNode ConsultaLoteRps(string cabecalho, string dados)
        {
            return (XmlNode)Invoke("ConsultaLoteRps", new object[] { cabecalho, dados })[0];
        }

        [SoapDocumentMethod(NAMESPACE + "/ConsultaNfseRps", RequestNamespace = NAMESPACE, ResponseNamespace = NAMESPACE, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string ConsultaNfseRps(string cabecalho, string dados)
        {
            // This operation's answer is declared as text rather than an XmlNode, so callers get
            // the XML as a string to parse.
            return (string)Invoke("ConsultaNfseRps", new object[] { cabecalho, dados })[0];
        }

        [SoapDocumentMethod(NAMESPACE + "/CancelaNfse", RequestNamespace = NAMESPACE, ResponseNamespace = NAMESPACE, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public XmlNode CancelaNfse(string cabecalho, string dados)
        {
            return (XmlNode)Invoke("CancelaNfse", new object[] { cabecalho, dados })[0];
        }
    }
}
