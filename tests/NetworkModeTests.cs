/*
 * Runs a real gateway service on a free localhost port and calls it through the proxy factory in
 * network mode, checking what travels with each call. The service records the SOAP and HTTP
 * headers it receives in a static list, which the tests read back after the call. Other tests
 * check how service exceptions and faults arrive at the client, and that a channel factory is
 * configured before another thread can read it. The last test checks that the proxy holds a new
 * channel after the old one faults. The Services collection stops these tests from running in
 * parallel with other tests in that collection.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using System.ServiceModel;
using System.Threading.Tasks;
using VALNEVIK.Huxley.API;
using VALNEVIK.Huxley.ServiceModel.Behavior;
using VALNEVIK.Huxley.ServiceModel.ErrorHandling;
using VALNEVIK.Huxley.ServiceModel.Proxy;
using VALNEVIK.Huxley.Utilities.Context;
using Xunit;

namespace VALNEVIK.Huxley.ServiceModel.Tests
{
    [Collection("Services")]
    public class NetworkModeTests
    {
        /// <summary>
        /// Each test instance picks its own port. The library path, session id and licence XML set
        /// here are what the service should find in its headers.
        /// </summary>
        private readonly NetworkContext _context = new NetworkContext("localhost", TestSupport.FreePort())
        {
            LibraryPath = "/data/Clearwater.dat",
            LoginSessionId = Guid.NewGuid(),
            ApplicationLicenceXml = "<licence />"
        };

        private ServiceHost HostGateway()
        {
            // The service listens at the network base address plus the service file name, with the
            // same endpoint behavior the client uses.
            return TestSupport.Host<GatewayService, IGatewayService>(
                HuxleyEndPointAddress.GetNetworkEndPointAddress(_context) + "GatewayService.svc",
                new HuxleyEndpointBehavior(_context, ConfigurationHelper.Instance));
        }

        private IGatewayService CreateProxy()
        {
            // Only the base address is given here while the host listens at the base plus
            // GatewayService.svc, so the tests below expect the factory to add that path.
            return new RemoteServiceFactory().GetServiceProxy<IGatewayService>(_context, null,
                HuxleyEndPointAddress.GetNetworkEndPointAddress(_context));
        }

        [Fact]
        public void CallCarriesNetworkHeadersAndCallTraceId()
        {
            using (var host = HostGateway())
            {
                Assert.Equal("Hello, ann", CreateProxy().Dispatch("ann"));

                // Calls is shared by every test that hosts the service, so the newest entry is
                // read rather than the first.
                var call = GatewayService.Calls.Last();
                Assert.Equal("/data/Clearwater.dat", call["CompanyFile"]);
                Assert.Equal(_context.LoginSessionId.ToString(), call["SessionToken"]);
                Assert.Equal("<licence />", call["ApplicationLicenceXml"]);
                Assert.Equal(_context.HuxleyVersion, call["ClientVersion"]);
                // ClientTime must parse as a date and be less than a minute old.
                Assert.True(DateTime.Parse(call["ClientTime"]) > DateTime.Now.AddMinutes(-1));
                // The call-trace HTTP header must equal the session id the service sees for the
                // same call.
                Assert.Equal(call["x-myobarl-calltraceid"], call["SessionId"]);
            }
        }

        [Fact]
        public void ServiceExceptionIsThrownOnTheClientAsItsOwnTypeWithTheCallTraceId()
        {
            using (var host = HostGateway())
            {
                // The service throws a data-not-found exception, and the client gets the same type
                // and message. The exception's Data also holds the call's session id under the
                // inspector's key.
                var e = Assert.Throws<HuxleyDataNotFoundException>(() => CreateProxy().Dispatch("missing"));

                Assert.Equal("No record is named 'missing'.", e.Message);
                Assert.Equal(GatewayService.Calls.Last()["SessionId"], e.Data[ExceptionHandingClientMessageInspector.ArlCallTraceIdExceptionDataKey]);
            }
        }

        [Fact]
        public void ServiceFaultExceptionReachesTheClientWithItsCodeAndReason()
        {
            using (var host = HostGateway())
            {
                var e = Assert.Throws<FaultException>(() => CreateProxy().Dispatch("refused"));

                // Code name and reason are compared together as one array.
                Assert.Equal(new[] { IdentityModel.FaultCodes.CompanyFileLoginFailed, "The company file password is wrong." }, new[] { e.Code.Name, e.Reason.ToString() });
            }
        }

        /// <summary>Looks, while it configures its channel factory, for what another thread gets.</summary>
        private class WatchedChannelFactory : HuxleyChannelFactory
        {
            /// <summary>
            /// This stays null if the other thread got null, or got nothing within 500
            /// milliseconds.
            /// </summary>
            public ChannelFactory SeenByAnotherThread;

            public WatchedChannelFactory(NetworkContext context)
                : base(new Uri("http://localhost/"), typeof(IGatewayService), null, context, ConfigurationHelper.Instance)
            {
            }

            public ChannelFactory Configured => ChannelFactory;

            protected override void ConfigureChannelFactory(ChannelFactory cf)
            {
                // This reads ChannelFactory on another thread while configuration is still under
                // way. The test expects that read to block or return null.
                var other = Task.Run(() => ChannelFactory);
                SeenByAnotherThread = other.Wait(500) ? other.Result : null;
                // The base configuration runs after the probe, so the probe sees the factory in
                // mid-setup.
                base.ConfigureChannelFactory(cf);
            }
        }

        [Fact]
        public void ChannelFactoryReachesNoOtherThreadBeforeItIsConfigured()
        {
            // Construction alone is expected to configure the factory: its endpoint already
            // carries the Huxley behavior when it is read.
            var factory = new WatchedChannelFactory(_context);

            Assert.Contains(factory.Configured.Endpoint.Behaviors, b => b is HuxleyEndpointBehavior);
            Assert.Null(factory.SeenByAnotherThread);
        }

        [Fact]
        public void ProxyRecreatesItsChannelAfterItFaulted()
        {
            using (var host = HostGateway())
            {
                var proxy = CreateProxy();
                // The current channel is taken through reflection from the private
                // transparentProxy field, so it can be compared before and after the fault.
                var channelField = typeof(RecoverableRealProxy).GetField("transparentProxy", BindingFlags.Instance | BindingFlags.NonPublic);
                var channel = (ICommunicationObject)channelField.GetValue(RemotingServices.GetRealProxy(proxy));

                // Mono's channel stays open after a failed call; fault it as a broken session would.
                var monoProxy = RemotingServices.GetRealProxy(channel);
                // The runtime channel is in a private field named channel on the channel's own
                // real proxy. Invoking the non-public Fault method on it moves it to the Faulted
                // state.
                var runtimeChannel = monoProxy.GetType().GetField("channel", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(monoProxy);
                var fault = typeof(System.ServiceModel.Channels.CommunicationObject).GetMethod("Fault", BindingFlags.Instance | BindingFlags.NonPublic);
                // Mono objects afterwards that the channel was aborted while its Faulted event ran.
                var error = Record.Exception(() => fault.Invoke(runtimeChannel, null));
                // The test accepts either no error or a reflection wrapper whose inner exception
                // is an InvalidOperationException.
                Assert.True(error == null || error.InnerException is InvalidOperationException);

                // After the fault the proxy holds a different channel, and a call through it still
                // succeeds.
                Assert.NotSame(channel, channelField.GetValue(RemotingServices.GetRealProxy(proxy)));
                Assert.Equal("Hello, again", proxy.Dispatch("again"));
            }
        }
    }
}
