/*
 * Names and XML namespace of the custom message headers that carry the company file, session
 * token, licence XML, client time and client version.
 */
namespace VALNEVIK.Huxley.ServiceModel.Common
{
    public static class HuxleyServiceMessageHeaders
    {
        public const string Namespace = "http://schemas.valnevik.com/huxley/servicemessageheaders/2010/06/";

        public const string CompanyFileMessageHeaderName = "CompanyFile";

        public const string SessionTokenHeaderName = "SessionToken";

        public const string ApplicationLicenceXmlHeaderName = "ApplicationLicenceXml";

        /// <summary>
        /// The header travels under the name ClientTime.
        /// </summary>
        public const string ClientTimeZoneHeaderName = "ClientTime";

        public const string ApplicationVersionXmlHeaderName = "ClientVersion";
    }
}
