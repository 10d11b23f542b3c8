/*
 * Hosts an orders service with the typed-wire serializer behavior and calls it through a feature
 * service channel factory. The tests cover a successful call, validation and other failures,
 * faults, call logging, and which tier modes are accepted. Validation exceptions cross the wire as
 * fault details and are rebuilt on the client, and the mapper test checks directly which
 * parameters and business objects survive that mapping. WithOrdersService opens a fresh host for
 * each action and closes it when the action returns.
 */
using System;
using System.Linq;
using System.ServiceModel;
using VALNEVIK.Huxley.API;
using VALNEVIK.Huxley.API.Core.Validation;
using VALNEVIK.Huxley.ServiceModel.Behavior;
using VALNEVIK.Huxley.ServiceModel.Common;
using VALNEVIK.Huxley.ServiceModel.ErrorHandling;
using VALNEVIK.Huxley.ServiceModel.MessageInspectors;
using VALNEVIK.Huxley.ServiceModel.Proxy;
using VALNEVIK.Huxley.Utilities.Context;
using VALNEVIK.Huxley.Utilities.ServiceContext;
using Xunit;

namespace VALNEVIK.Huxley.ServiceModel.Tests
{
    [ServiceContract]
    public interface IOrdersService
    {
        [OperationContract]
        string Place(string item);
    }

    /// <summary>
    /// This business object is attached to a validation result, so the client has to rebuild it by
    /// its type.
    /// </summary>
    public class Order
    {
        public string Item { get; set; }
    }

    public class OrdersService : IOrdersService
    {
        public string Place(string item)
        {
            if (item == "invalid")
            {
                // The first result sets every field, including parameters of mixed types and a
                // business object. The second leaves parameters and business object unset, so both
                // a full and an empty mapping are exercised.
                throw new HuxleyValidationException(new IValidationResult[]
                {
                    new SimpleValidationResult { Severity = Severity.Error, PropertyName = "Item", Code = ValidationCodes.Required, Parameters = new object[] { 3, "lines" }, BusinessObject = new Order() },
                    new SimpleValidationResult { Severity = Severity.Warning, PropertyName = "Price", Code = ValidationCodes.OutOfRange }
                }, "The order is invalid.");
            }
            if (item == "broken")
            {
                throw new InvalidOperationException("The order is broken.");
            }
            if (item == "refused")
            {
                throw new FaultException("The company file password is wrong.", new FaultCode(IdentityModel.FaultCodes.CompanyFileLoginFailed));
            }
            return "Placed " + item;
        }
    }

    /// <summary>A feature service's factory, as a caller writes one.</summary>
    public class OrdersChannelFactory : TypedWireChannelFactory
    {
        /// <summary>
        /// The feature name Orders shapes the endpoint path: in cloud mode the address becomes
        /// OrdersOAuth.svc under the base address.
        /// </summary>
        public OrdersChannelFactory(Uri baseAddress, IServiceContext context)
            : base(baseAddress, typeof(IOrdersService), "Orders", context, ConfigurationHelper.Instance)
        {
        }

        /// <summary>
        /// Exposes the protected address and factory so the tests can check them.
        /// </summary>
        public EndpointAddress Address => GetEndpointAddress();

        public ChannelFactory Factory => ChannelFactory;
    }

    public class OtherTierContext : ServiceContext
    {
        /// <summary>
        /// The test expects the factory to refuse the tier mode this context passes.
        /// </summary>
        public OtherTierContext() : base((TierMode)99)
        {
        }

        public override string GetCacheKey() => "other";
    }

    [Collection("Services")]
    public class TypedWireTests
    {
        private readonly NetworkContext _context = new NetworkContext("localhost", TestSupport.FreePort())
        {
            LibraryPath = "/data/Clearwater.dat",
            ApplicationLicenceXml = "<licence />"
        };

        private void WithOrdersService(Action<IOrdersService> call)
        {
            var baseAddress = HuxleyEndPointAddress.GetNetworkEndPointAddress(_context);
            using (var host = new ServiceHost(typeof(OrdersService)))
            {
                // The endpoint gets the Huxley behavior and the whole host gets the typed-wire
                // serializer behavior. Both are added before Open so that they take effect.
                host.AddServiceEndpoint(typeof(IOrdersService), new BasicHttpBinding(), baseAddress + "OrdersService.svc")
                    .Behaviors.Add(new HuxleyEndpointBehavior(_context, ConfigurationHelper.Instance));
                host.Description.Behaviors.Add(new TypedWireDataContractSerializerServiceBehavior());
                host.Open();

                // The factory builds the service address from the base address. The channel is
                // only used while the host is still open.
                call(new OrdersChannelFactory(new Uri(baseAddress), _context).CreateChannel<IOrdersService>());
            }
        }

        [Fact]
        public void TypedWireCallReachesTheService()
        {
            WithOrdersService(orders => Assert.Equal("Placed tea", orders.Place("tea")));
        }

        [Fact]
        public void ValidationAndOtherFaultsComeBackAsTheirTypedWireExceptions()
        {
            WithOrdersService(orders =>
            {
                var validation = Assert.Throws<HuxleyValidationException>(() => orders.Place("invalid"));
                // A failure that is not a validation error arrives as a plain Exception with the
                // service's message and a call-trace id in its Data.
                var other = Assert.Throws<Exception>(() => orders.Place("broken"));

                // The client exception's message is the ValidationFailed code name, not the
                // service's own message.
                Assert.Equal(ExceptionCodes.ValidationFailed.ToString(), validation.Message);
                var first = validation.ValidationResults[0];
                // Parameters come back as strings: the number 3 arrives as "3".
                Assert.Equal(new object[] { Severity.Error, "Item", ValidationCodes.Required, "3", "lines" },
                    new object[] { first.Severity, first.PropertyName, first.Code }.Concat(first.Parameters));
                Assert.IsType<Order>(first.BusinessObject);
                var second = validation.ValidationResults[1];
                // Unset parameters and business object come back null.
                Assert.Equal(new object[] { Severity.Warning, "Price", ValidationCodes.OutOfRange, null, null },
                    new[] { second.Severity, second.PropertyName, second.Code, second.Parameters, second.BusinessObject });
                Assert.Equal("The order is broken.", other.Message);
                Assert.NotNull(other.Data[ExceptionHandingClientMessageInspector.ArlCallTraceIdExceptionDataKey]);
            });
        }

        [Fact]
        public void ServiceFaultExceptionReachesTheTypedWireClientWithItsCodeAndReason()
        {
            WithOrdersService(orders =>
            {
                var e = Assert.Throws<FaultException>(() => orders.Place("refused"));

                Assert.Equal(new[] { IdentityModel.FaultCodes.CompanyFileLoginFailed, "The company file password is wrong." }, new[] { e.Code.Name, e.Reason.ToString() });
            });
        }

        [Fact]
        public void CallIsLoggedOnlyWhileTypedWireCallLoggingIsOn()
        {
            var logger = new RecordingLogger();
            // The logger is static, so the finally block replaces it with a fresh one and later
            // tests do not add lines to this list.
            TypedWireCallLoggingMessageInspector.SetLogger(logger);
            try
            {
                // The tests' app.config turns the logging on.
                WithOrdersService(orders => orders.Place("logged"));
                var request = System.ServiceModel.Channels.Message.CreateMessage(System.ServiceModel.Channels.MessageVersion.Soap11, "quiet");
                // An inspector whose configuration turns logging off logs nothing for this
                // request, so only the placed order's line is recorded.
                new TypedWireCallLoggingMessageInspector(new FixedConfiguration(false, "ActivateTypedWireCallLogging", "false")).BeforeSendRequest(ref request, null);

                // The line is the prefix plus the request's SOAP action, built from the default
                // tempuri namespace and the contract and operation names.
                Assert.Equal("TypedWire Call Action=http://tempuri.org/IOrdersService/Place", Assert.Single(logger.Lines));
            }
            finally
            {
                TypedWireCallLoggingMessageInspector.SetLogger(new RecordingLogger());
            }
        }

        [Fact]
        public void CloudModeUsesTheOAuthEndpointAndOtherModesAreRefused()
        {
            var baseAddress = new Uri("http://localhost/");

            // Cloud mode appends OAuth to the feature name, then .svc.
            Assert.Equal("http://localhost/OrdersOAuth.svc", new OrdersChannelFactory(baseAddress, new CloudContext()).Address.Uri.ToString());
            // The unsupported mode surfaces as InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => new OrdersChannelFactory(baseAddress, new OtherTierContext()).Factory);
        }

        [Fact]
        public void FaultMapperKeepsOnlySimpleParametersAndBusinessObjectsOfLoadedAssemblies()
        {
            // An empty result list survives the round trip and stays empty.
            var empty = TypedWireValidationFaultMapper.FromFaultDetail(
                TypedWireValidationFaultMapper.ToFaultDetail(new HuxleyValidationException(new IValidationResult[0], "none")));
            var detail = TypedWireValidationFaultMapper.ToFaultDetail(new HuxleyValidationException(new IValidationResult[]
            {
                new SimpleValidationResult { Parameters = new object[] { new Order(), 1.5m, null } }
            }, "mixed"));
            // A type name that does not resolve leaves the rebuilt result with a null business
            // object.
            detail.Results[0].BusinessObjectTypeName = "No.Such.Type, No.Such.Assembly";

            var result = TypedWireValidationFaultMapper.FromFaultDetail(detail).ValidationResults.Single();
            // A real framework type is named here; the test expects it to be skipped as well,
            // because the mapper only resolves types from loaded assemblies.
            detail.Results[0].BusinessObjectTypeName = "Microsoft.VisualBasic.Collection, Microsoft.VisualBasic, Version=10.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a";
            var notLoaded = TypedWireValidationFaultMapper.FromFaultDetail(detail).ValidationResults.Single();

            Assert.Empty(empty.ValidationResults);
            // The Order parameter is not a simple value and becomes null, 1.5m becomes "1.5", and
            // null stays null.
            Assert.Equal(new[] { null, "1.5", null }, detail.Results[0].Parameters);
            Assert.Null(result.BusinessObject);
            Assert.Null(notLoaded.BusinessObject);
        }
    }
}
