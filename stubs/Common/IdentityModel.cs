// Stand-in for the product's identity model assembly (VALNEVIK.Huxley.IdentityModel): the company
// file sign-in fault code and the company file parameters of a federation token request.
using System;
using System.ServiceModel;
using System.Xml;

namespace VALNEVIK.Huxley.IdentityModel
{
    public static class FaultCodes
    {
        public const string CompanyFileLoginFailed = "CompanyFileLoginFailed";
    }

    public static class ClaimConstants
    {
        public const string RequestParameterNamespace = "http://valnevik/";

        /// <summary>Puts the company file sign-in values into the binding's token request
        /// parameters, each as an element in RequestParameterNamespace, replacing any earlier
        /// value of the same name.</summary>
        public static void AddRequestParameters(WS2007FederationHttpBinding binding, Guid companyFileId, string cfUser,
            string cfPassword, string loginSessionId, Guid myUserId, string applicationLicenceXml)
        {
            var parameters = binding.Security.Message.TokenRequestParameters;
            var document = new XmlDocument();
            Add(document, parameters, "CompanyFileId", companyFileId.ToString());
            Add(document, parameters, "CompanyFileUserName", cfUser);
            Add(document, parameters, "CompanyFilePassword", cfPassword);
            Add(document, parameters, "CompanyFileSessionId", loginSessionId);
            Add(document, parameters, "UserId", myUserId.ToString());
            Add(document, parameters, "ApplicationLicenceXml", applicationLicenceXml);
        }

        private static void Add(XmlDocument document, System.Collections.ObjectModel.Collection<XmlElement> parameters, string name, string value)
        {
            for (var i = parameters.Count - 1; i >= 0; i--)
            {
                if (parameters[i].LocalName == name && parameters[i].NamespaceURI == RequestParameterNamespace)
                {
                    parameters.RemoveAt(i);
                }
            }

            var element = document.CreateElement(name, RequestParameterNamespace);
            element.InnerText = value ?? string.Empty;
            parameters.Add(element);
        }
    }
}

namespace VALNEVIK.Huxley.Utilities.ServiceModel.Common
{
    using System.ServiceModel.Channels;

    /// <summary>Stand-in for the product's typed-wire OAuth binding helper: plain http SOAP 1.1 with
    /// the bearer token carried as an HTTP header by the message inspectors. Compression, when
    /// asked for, is not applied by this stand-in.</summary>
    public class OAuthBindingHelper
    {
        public OAuthBindingHelper(bool enableCompression)
        {
        }

        public Binding CreateHuxleyClientBinding(string identityProviderUrl, string companyFileStsUrl)
        {
            return new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue };
        }
    }
}
