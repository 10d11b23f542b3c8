/*
 * Runs a WCF round trip on localhost twice, first with a NetworkContext and then with a
 * CloudContext. Each time it hosts GatewayService behind HuxleyEndpointBehavior and calls it
 * through a proxy from RemoteServiceFactory. The service prints whatever Huxley message headers
 * and HTTP headers arrive, so the console shows what the client side attached to each call. Each
 * mode ends by causing a server-side error and catching it on the client as a typed Huxley
 * exception. The two modes run one after the other on the same port, and each host is closed by
 * its using block before the next mode opens its own.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using VALNEVIK.Huxley.API;
using VALNEVIK.Huxley.ServiceModel.Behavior;
using VALNEVIK.Huxley.ServiceModel.Common;
using VALNEVIK.Huxley.ServiceModel.ErrorHandling;
using VALNEVIK.Huxley.ServiceModel.Proxy;
using VALNEVIK.Huxley.Stubs.Servers;
using VALNEVIK.Huxley.Utilities.Context;
using VALNEVIK.Huxley.Utilities.ServiceContext;

namespace VALNEVIK.Huxley.ServiceModel.Example
{
    [ServiceContract]
    public interface IGatewayService
    {
        [OperationContract]
        string Dispatch(string name);
    }

    /// <summary>Prints the headers each call carries; "missing" is refused.</summary>
    public class GatewayService : IGatewayService
    {
        public string Dispatch(string name)
        {
            // OperationContext.Current is only set while a service operation runs. Every header is
            // looked up in the one Huxley namespace, and FindHeader gives -1 for an absent header,
            // so missing ones are skipped with no output.
            var headers = OperationContext.Current.IncomingMessageHeaders;
            foreach (var header in new[] { "ClientTime", "CompanyFile", "SessionToken", "ApplicationLicenceXml", "ClientVersion" })
            {
                var index = headers.FindHeader(header, HuxleyServiceMessageHeaders.Namespace);
                if (index >= 0)
                {
                    // GetReaderAtHeader positions a reader on the header element and
                    // ReadElementContentAsString returns its text, so a header holding child
                    // elements instead of plain text would make this throw.
                    Console.WriteLine("  service got {0}: {1}", header, headers.GetReaderAtHeader(index).ReadElementContentAsString());
                }
            }

            // The HTTP request property is there because the endpoint uses BasicHttpBinding over
            // HTTP. The Authorization and x-myobarl-* headers are read from it, not from the SOAP
            // envelope.
            var http = (HttpRequestMessageProperty)OperationContext.Current.IncomingMessageProperties[HttpRequestMessageProperty.Name];
            foreach (var header in new[] { "Authorization", "x-myobarl-cfid", "x-myobarl-cflsid" })
            {
                // The header indexer returns null for a header that was not sent, so only the ones
                // present are printed.
                if (http.Headers[header] != null)
                {
                    Console.WriteLine("  service got {0}: {1}", header, http.Headers[header]);
                }
            }
            Console.WriteLine("  service got call session id: {0}", CallSessionOperationContext.Current.SessionId);

            // NetworkMode sends exactly this name to check that the server-side exception comes
            // back to the client as HuxleyDataNotFoundException.
            if (name == "missing")
            {
                throw new HuxleyDataNotFoundException("No record is named 'missing'.");
            }
            return "Hello, " + name;
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            // If a first argument is given, it must parse as an integer, or int.Parse throws
            // FormatException before anything is hosted. With no arguments, port 8731 serves both
            // modes. Main returns 0 only when both modes finish, since any uncaught exception
            // leaves it early.
            var port = args.Length > 0 ? int.Parse(args[0]) : 8731;
            NetworkMode(port);
            CloudMode(port);
            return 0;
        }

        /// <summary>
        /// The endpoint behavior is added before Open because WCF applies endpoint behaviors when
        /// the host opens. The host is returned already open, and the caller owns its disposal.
        /// </summary>
        private static ServiceHost HostGateway(string address, IServiceContext context)
        {
            var host = new ServiceHost(typeof(GatewayService));
            var endpoint = host.AddServiceEndpoint(typeof(IGatewayService), new BasicHttpBinding(), address);
            endpoint.Behaviors.Add(new HuxleyEndpointBehavior(context, ConfigurationHelper.Instance));
            host.Open();
            return host;
        }

        private static void NetworkMode(int port)
        {
            var networkContext = new NetworkContext("localhost", port)
            {
                LibraryPath = "/var/lib/huxley/Clearwater.dat",
                LoginSessionId = Guid.NewGuid(),
                ApplicationLicenceXml = "<licence serial=\"123\" />"
            };
            var baseAddress = HuxleyEndPointAddress.GetNetworkEndPointAddress(networkContext);

            using (var host = HostGateway(baseAddress + "GatewayService.svc", networkContext))
            {
                Console.WriteLine("Network mode: calling {0}GatewayService.svc", baseAddress);
                // The proxy is given only the base address, while the host listens at the base
                // address plus "GatewayService.svc".
                var gateway = new RemoteServiceFactory().GetServiceProxy<IGatewayService>(networkContext, null, baseAddress);
                Console.WriteLine("Reply: {0}", gateway.Dispatch("world"));

                try
                {
                    gateway.Dispatch("missing");
                }
                catch (HuxleyDataNotFoundException e)
                {
                    // The call trace id is read from the exception's Data under the inspector's
                    // key. If nothing was stored there, the format prints it as empty.
                    Console.WriteLine("Caught {0}: {1} (call trace id {2})", e.GetType().Name, e.Message,
                        e.Data[ExceptionHandingClientMessageInspector.ArlCallTraceIdExceptionDataKey]);
                }
            }
        }

        private static void CloudMode(int port)
        {
            var baseAddress = string.Format("http://localhost:{0}/", port);
            var cloudContext = new CloudContext
            {
                MyUsername = "ann@example.com",
                MyPassword = "correct horse",
                CompanyFileId = Guid.NewGuid(),
                CompanyFileUsername = "Administrator",
                CompanyFilePassword = "file password",
                IdentityProviderUrl = baseAddress + "Sts.svc",
                ServicesUrl = baseAddress
            };

            // A single instance is handed to ServiceHost, so sts.SignIns, read after the calls,
            // counts sign-ins across both Dispatch calls. WCF accepts an instance here only for a
            // service type marked InstanceContextMode.Single.
            var sts = new CompanyFileStsService();
            // The two using blocks dispose in reverse order: the gateway host closes first, then
            // the STS host.
            using (var stsHost = new ServiceHost(sts))
            using (var host = HostGateway(baseAddress + "GatewayServiceOAuth.svc", cloudContext))
            {
                // The STS endpoint must be added before stsHost.Open, because endpoints cannot be
                // added to an opened host.
                stsHost.AddServiceEndpoint(typeof(ICompanyFileSts), new BasicHttpBinding(), baseAddress + "StsOAuth.svc/Auth");
                stsHost.Open();

                Console.WriteLine("Cloud mode: calling {0}GatewayServiceOAuth.svc twice", baseAddress);
                var gateway = new RemoteServiceFactory().GetServiceProxy<IGatewayService>(cloudContext, null, baseAddress);
                Console.WriteLine("Reply: {0}", gateway.Dispatch("first"));
                Console.WriteLine("Reply: {0}", gateway.Dispatch("second"));
                Console.WriteLine("Company file sign-ins served: {0}", sts.SignIns);

                // This clears the company file id on the same context object the proxy was built
                // from, after the proxy already exists. The catch below expects the next call to
                // end in HuxleySecurityException.
                cloudContext.CompanyFileId = null;
                try
                {
                    gateway.Dispatch("no file");
                }
                catch (HuxleySecurityException e)
                {
                    Console.WriteLine("With no company file selected, caught {0} ({1})", e.GetType().Name, e.ExceptionCode);
                }
            }
        }
    }
}
