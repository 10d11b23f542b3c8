/*
 * Adds custom SOAP headers to each outgoing request for network-mode calls. The client time-zone
 * header is always added. The company-file path, session token, licence XML and version headers
 * are added only for basic HTTP binding, network tier mode or network-mode integration tests. The
 * path and the licence XML can be overridden per thread through named data slots.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using VALNEVIK.Huxley.ServiceModel.Common;
using VALNEVIK.Huxley.ServiceModel.Compression;
using VALNEVIK.Huxley.Utilities;
using VALNEVIK.Huxley.Utilities.ServiceContext;

namespace VALNEVIK.Huxley.ServiceModel
{
    public class NetworkModeMessageInspector : IClientMessageInspector
    {
        readonly IServiceContext _serviceContext;

        public NetworkModeMessageInspector(IServiceContext serviceContext)
        {
            _serviceContext = serviceContext;
        }

        public object BeforeSendRequest(ref Message request, IClientChannel channel)
        {
            AddHeader(request, HuxleyServiceMessageHeaders.ClientTimeZoneHeaderName, DateUtility.NowForClient());

            // Example: a cloud-service context on a non-basic binding, with the integration-test
            // flag off, returns here with only the time-zone header.
            if (!BindingHelper.Instance.UseBasicHttpBinding && _serviceContext.Mode != TierMode.Network && !BindingHelper.Instance.IntegrationTestsInNetworkMode)
            {
                return null;
            }

            // Add CompanyFile value, use path from the context's LibraryPath unless thread data has different value
            string databaseLibraryPath = System.Threading.Thread.GetData(System.Threading.Thread.GetNamedDataSlot("databaseName")) as string;
            // The cast runs only when the thread slot holds no string, and it throws
            // InvalidCastException if the context is not an INetworkContext.
            databaseLibraryPath = databaseLibraryPath ?? ((INetworkContext)_serviceContext).LibraryPath;
            AddHeader(request, HuxleyServiceMessageHeaders.CompanyFileMessageHeaderName, databaseLibraryPath);

            if (_serviceContext is ICompanyFileContext companyFileContext)
            {
                if (companyFileContext.LoginSessionId.HasValue)
                {
                    // A context with no session id, or with an empty Guid, sends no session
                    // header.
                    if (companyFileContext.LoginSessionId.Value != System.Guid.Empty)
                    {
                        AddHeader(request, HuxleyServiceMessageHeaders.SessionTokenHeaderName,
                            companyFileContext.LoginSessionId.ToString());
                    }
                }
            }

            // Add ApplicationLicenceXml value, use from _serviceContext.ApplicationLicenceXml unless thread data has different value
            string applicationLicenceXml = System.Threading.Thread.GetData(System.Threading.Thread.GetNamedDataSlot("applicationLicenceXml")) as string;
            AddHeader(request, HuxleyServiceMessageHeaders.ApplicationLicenceXmlHeaderName, applicationLicenceXml ?? _serviceContext.ApplicationLicenceXml);

            // Add ClientVersion value
            AddHeader(request, HuxleyServiceMessageHeaders.ApplicationVersionXmlHeaderName, _serviceContext.HuxleyVersion);

            return null;
        }

        public void AfterReceiveReply(ref Message reply, object correlationState)
        {
        }

        /// <summary>
        /// Creates a header in the Huxley namespace from value. An existing header with the same
        /// name is kept, so a value set earlier on the message wins over the context and
        /// thread-slot values supplied here.
        /// </summary>
        private static void AddHeader<T>(Message request, string headerName, T value)
        {
            if (request.Headers.FindHeader(headerName, HuxleyServiceMessageHeaders.Namespace) >= 0)
            {
                // If the header already exists, don't replace it.
                return;
            }

            MessageHeader messageHeader = MessageHeader.CreateHeader(headerName, HuxleyServiceMessageHeaders.Namespace, value);
            request.Headers.Add(messageHeader);
        }
    }
}
