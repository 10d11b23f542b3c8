using System;
using System.ServiceModel;
using VALNEVIK.Huxley.API;
using VALNEVIK.Huxley.ServiceModel;
using VALNEVIK.Huxley.ServiceModel.Behavior;
using VALNEVIK.Huxley.ServiceModel.Common;
using VALNEVIK.Huxley.ServiceModel.ErrorHandling;
using VALNEVIK.Huxley.ServiceModel.Proxy;
using VALNEVIK.Huxley.Utilities.Context;

namespace VALNEVIK.Huxley.ServiceModel.Example
{
    [ServiceContract]
    public interface IGatewayService
    {
        [OperationContract]
        string Dispatch(string name);
    }

    public class GatewayService : IGatewayService
    {
        private const string HeaderNamespace = HuxleyServiceMessageHeaders.Namespace;

        public string Dispatch(string name)
        {
            var headers = OperationContext.Current.IncomingMessageHeaders;
            foreach (var header in new[] { "ClientTime", "CompanyFile", "SessionToken", "ApplicationLicenceXml", "ClientVersion" })
            {
                var index = headers.FindHeader(header, HeaderNamespace);
                Console.WriteLine("  service got {0}: {1}", header, index < 0 ? "(none)" : headers.GetReaderAtHeader(index).ReadElementContentAsString());
            }
            Console.WriteLine("  service got call session id: {0}", CallSessionOperationContext.Current.SessionId);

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
            var port = args.Length > 0 ? int.Parse(args[0]) : 8731;

            var networkContext = new NetworkContext("localhost", port)
            {
                LibraryPath = "/var/lib/huxley/Clearwater.myo",
                LoginSessionId = Guid.NewGuid(),
                ApplicationLicenceXml = "<licence serial=\"123\" />"
            };
            var baseAddress = HuxleyEndPointAddress.GetNetworkEndPointAddress(networkContext);

            using (var host = new ServiceHost(typeof(GatewayService)))
            {
                var endpoint = host.AddServiceEndpoint(typeof(IGatewayService), new BasicHttpBinding(), baseAddress + "GatewayService.svc");
                endpoint.Behaviors.Add(new HuxleyEndpointBehavior(networkContext, ConfigurationHelper.Instance));
                host.Open();

                Console.WriteLine("Network mode: calling {0}GatewayService.svc", baseAddress);
                var gateway = new RemoteServiceFactory().GetServiceProxy<IGatewayService>(networkContext, null, baseAddress);
                Console.WriteLine("Reply: {0}", gateway.Dispatch("world"));

                try
                {
                    gateway.Dispatch("missing");
                }
                catch (HuxleyDataNotFoundException e)
                {
                    Console.WriteLine("Caught {0}: {1} (call trace id {2})", e.GetType().Name, e.Message,
                        e.Data[ExceptionHandingClientMessageInspector.ArlCallTraceIdExceptionDataKey]);
                }

                host.Close();
            }
            return 0;
        }
    }
}
