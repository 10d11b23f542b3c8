/*
 * Shared pieces for the service tests: an exception type in the SQL CE namespace, a gateway
 * service that records each call in a static list, helpers that find a free port and host a
 * service, and fixed configuration, logging and sign-in classes. The hosted service reads the
 * headers set by the client side of the service model, so the tests' assertions depend on what it
 * copies into each call record. Recorded calls, settings, logged lines and sign-in calls are all
 * plain lists or dictionaries that tests read back after acting.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using VALNEVIK.Huxley.API;
using VALNEVIK.Huxley.ServiceModel.Common;

namespace System.Data.SqlServerCe
{
    /// <summary>Recognised by its type's name, as the SQL CE provider's exception is.</summary>
    [Serializable]
    public class SqlCeException : Exception
    {
        public SqlCeException(string message) : base(message)
        {
        }

        /// <summary>
        /// The serialization constructor lets this [Serializable] exception be rebuilt from
        /// SerializationInfo.
        /// </summary>
        protected SqlCeException(Runtime.Serialization.SerializationInfo info, Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }
    }
}

namespace VALNEVIK.Huxley.ServiceModel.Tests
{
    [ServiceContract]
    public interface IGatewayService
    {
        [OperationContract]
        string Dispatch(string name);
    }

    /// <summary>Records what each call received; "missing" is refused with a product exception, "refused" with a sign-in fault.</summary>
    public class GatewayService : IGatewayService
    {
        /// <summary>
        /// This list is static and shared by every test that hosts the service. Writes are locked,
        /// and tests read the last entry.
        /// </summary>
        public static readonly List<Dictionary<string, string>> Calls = new List<Dictionary<string, string>>();

        public string Dispatch(string name)
        {
            var call = new Dictionary<string, string>();
            var headers = OperationContext.Current.IncomingMessageHeaders;
            // SOAP headers are looked up by name in the service headers namespace. A header that
            // is not found is left out of the record, so reading its key later throws.
            foreach (var header in new[] { "ClientTime", "CompanyFile", "SessionToken", "ApplicationLicenceXml", "ClientVersion" })
            {
                var index = headers.FindHeader(header, HuxleyServiceMessageHeaders.Namespace);
                if (index >= 0)
                {
                    call[header] = headers.GetReaderAtHeader(index).ReadElementContentAsString();
                }
            }

            // HTTP headers come from the request property, and only those that are present are
            // recorded.
            var http = (HttpRequestMessageProperty)OperationContext.Current.IncomingMessageProperties[HttpRequestMessageProperty.Name];
            foreach (var header in new[] { "Authorization", "User-Agent", "x-myobarl-calltraceid", "x-myobarl-cfid", "x-myobarl-cflsid" })
            {
                if (http.Headers[header] != null)
                {
                    call[header] = http.Headers[header];
                }
            }

            // This is the per-call session id, which the network tests compare with the call-trace
            // HTTP header.
            call["SessionId"] = CallSessionOperationContext.Current.SessionId;
            call["Address"] = OperationContext.Current.IncomingMessageHeaders.To.AbsolutePath;
            lock (Calls)
            {
                Calls.Add(call);
            }

            if (name == "missing")
            {
                throw new HuxleyDataNotFoundException("No record is named 'missing'.");
            }
            if (name == "refused")
            {
                throw new FaultException("The company file password is wrong.", new FaultCode(IdentityModel.FaultCodes.CompanyFileLoginFailed));
            }
            return "Hello, " + name;
        }
    }

    public static class TestSupport
    {
        public static int FreePort()
        {
            // Port 0 lets the system choose a free loopback port, which is read and then released
            // so the service can bind to it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Hosts the service on localhost at the address, with the endpoint behaviors given.</summary>
        public static ServiceHost Host<TService, TContract>(string address, params IEndpointBehavior[] behaviors)
        {
            var host = new ServiceHost(typeof(TService));
            // Every host uses a basic HTTP binding. Behaviors are added before Open, since WCF
            // builds the runtime from the description when the host opens.
            var endpoint = host.AddServiceEndpoint(typeof(TContract), new BasicHttpBinding(), address);
            foreach (var behavior in behaviors)
            {
                endpoint.Behaviors.Add(behavior);
            }
            host.Open();
            // The caller owns the opened host and disposes it to close it.
            return host;
        }

    }
}

namespace VALNEVIK.Huxley.ServiceModel.Tests
{
    using System.Linq;
    using VALNEVIK.Huxley.Utilities.Context;
    using VALNEVIK.Huxley.VersionIndependent.Utilities.Logging;

    /// <summary>Settings given by the test instead of app.config.</summary>
    public class FixedConfiguration : IConfigurationHelper
    {
        private readonly Dictionary<string, string> _settings;

        public FixedConfiguration(bool oAuth, params string[] keyValues)
        {
            OAuth = oAuth;
            // Arguments come as key, value pairs: for example, ("ActivateTypedWireCallLogging",
            // "false") gives one setting. An odd trailing key is dropped by the integer division,
            // and a repeated key makes ToDictionary throw.
            _settings = Enumerable.Range(0, keyValues.Length / 2).ToDictionary(i => keyValues[2 * i], i => keyValues[2 * i + 1]);
        }

        public bool OAuth { get; }

        public bool GetOAuthFeatureSwitch() => OAuth;

        /// <summary>
        /// An unknown key gives null rather than throwing.
        /// </summary>
        public string GetAppSetting(string key) => _settings.TryGetValue(key, out var value) ? value : null;
    }

    public class RecordingLogger : ILogger
    {
        public readonly List<string> Lines = new List<string>();

        /// <summary>
        /// Formatted lines are kept in order. The exception methods keep only the message and drop
        /// the exception.
        /// </summary>
        public void Debug(string format, params object[] args) => Lines.Add(string.Format(format, args));

        public void Information(string format, params object[] args) => Lines.Add(string.Format(format, args));

        public void InformationException(string message, Exception e) => Lines.Add(message);

        public void ErrorException(string message, Exception e) => Lines.Add(message);
    }

    /// <summary>Counts the sign-ins asked of it.</summary>
    public class CountingCompanyFileSts : ICompanyFileSts
    {
        /// <summary>
        /// Each entry names the method and its argument, in call order.
        /// </summary>
        public readonly List<string> Calls = new List<string>();

        public Guid Authenticate(Guid companyFileId, string cfUsername, string cfPassword)
        {
            Calls.Add("Authenticate " + cfUsername);
            // Each call returns a new GUID, so no two sign-ins share a session id.
            return Guid.NewGuid();
        }

        public void Refresh(Guid loginSessionId, Guid companyFileId) => Calls.Add("Refresh " + loginSessionId);

        public Guid AuthenticateUsingMydot(Guid companyFileId, string mydotIdentity)
        {
            Calls.Add("AuthenticateUsingMydot " + mydotIdentity);
            return Guid.NewGuid();
        }

        public void Dispose() => Calls.Add("Dispose");
    }
}
