/*
 * SOAP client for a web service's SendSMS operation, at the address in the SMSServiceURL app
 * setting, which is read each time an instance is made. SendSMS sends the DataSet, user, password
 * and sender id as one document/literal wrapped call and returns the reply's first value as a
 * string.
 */
using System.Configuration;
using System.Data;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;

namespace EvneNor.com.blogdns.mobi1
{
    [WebServiceBinding(Name = "ServiceSoap", Namespace = "http://tempuri.org/")]
    public class Service : SoapHttpClientProtocol
    {
        public Service()
        {
            Url = ConfigurationManager.AppSettings["SMSServiceURL"];
        }

        [SoapDocumentMethod("http://tempuri.org/SendSMS", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public string SendSMS(DataSet ds, string user, string password, string senderId)
        {
            return (string)Invoke("SendSMS", new object[] { ds, user, password, senderId })[0];
        }
    }
}
