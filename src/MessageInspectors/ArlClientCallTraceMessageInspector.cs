/*
 * Client inspector that stamps every outgoing request with a fresh call-trace id in an HTTP
 * header, the header CallSessionOperationContext reads on the service side. When the
 * ActivateCommunicationTracing setting is on, BeforeSendRequest also gathers a company-file
 * session id, the SOAP action, the dispatch name from the body and a start time into a
 * CallTraceState. WCF hands that state back to AfterReceiveReply, which logs the elapsed
 * milliseconds. With tracing off the state is null and nothing is logged.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.Xml;
using System.Xml.XPath;
using VALNEVIK.Huxley.Utilities;
using VALNEVIK.Huxley.Utilities.Context;
using VALNEVIK.Huxley.Utilities.Extensions;
using VALNEVIK.Huxley.Utilities.OAuth;
using VALNEVIK.Huxley.Utilities.ServiceContext;
using VALNEVIK.Huxley.VersionIndependent.Utilities.Logging;

namespace VALNEVIK.Huxley.ServiceModel.MessageInspectors
{
    public class ArlClientCallTraceMessageInspector : IClientMessageInspector
    {
        #region Private Fields

        /// <summary>
        /// The logger is static and shared by all instances, so SetLogger swaps it for every
        /// instance at once.
        /// </summary>
        private static ILogger _logger =
            LogManager.GetLogger("DiagnosticComms");

        private readonly ICloudContext _cloudContext;
        private readonly IOAuthAuthenticator _oAuthAuthenticator;
        private readonly ICompanyFileAuthenticator _cfAuthenticator;
        private readonly IConfigurationHelper _configurationHelper;
        private readonly IIdamClient _idamClient;

        private class CallTraceState : ICallTraceState
        {
            public CallTraceState(Guid csSessionId, Guid callTraceId, DateTime startTime, string action,
                string dispatchName)
            {
                CallTraceId = callTraceId;
                SessionId = csSessionId;
                StartTime = startTime;
                // A null action or dispatch name becomes an empty string, so the log line never
                // prints null.
                Action = action ?? string.Empty;
                DispatchName = dispatchName ?? string.Empty;
            }

            public Guid CallTraceId { get; private set; }
            public Guid SessionId { get; private set; }
            public DateTime StartTime { get; private set; }
            public string Action { get; private set; }
            public string DispatchName { get; private set; }
        }
        #endregion

        #region Constructors
        internal static void SetLogger(ILogger logger) { _logger = logger; }

        /// <summary>
        /// With only a configuration helper, the authentication dependencies are null, so a traced
        /// call records an empty session id.
        /// </summary>
        public ArlClientCallTraceMessageInspector(IConfigurationHelper configurationHelper)
            : this(null, null, null, configurationHelper, null) { }

        /// <summary>
        /// Token lookup uses the shared IdamClient.Instance.
        /// </summary>
        public ArlClientCallTraceMessageInspector(ICloudContext cloudContext, IOAuthAuthenticator oAuthAuthenticator, ICompanyFileAuthenticator cfAuthenticator,
            IConfigurationHelper configurationHelper) : this(cloudContext, oAuthAuthenticator, cfAuthenticator, configurationHelper, IdamClient.Instance)
        { }

        internal ArlClientCallTraceMessageInspector(ICloudContext cloudContext, IOAuthAuthenticator oAuthAuthenticator, 
            ICompanyFileAuthenticator cfAuthenticator, IConfigurationHelper configurationHelper, IIdamClient idamClient)
        {
            _cloudContext = cloudContext;
            _oAuthAuthenticator = oAuthAuthenticator;
            _cfAuthenticator = cfAuthenticator;
            _configurationHelper = configurationHelper;
            _idamClient = idamClient;
        }

        #endregion

        #region Implementation of IClientMessageInspector

        public object BeforeSendRequest(ref Message request, IClientChannel channel)
        {
            // A new id is made for each request, even when tracing is off.
            var callTraceId = Guid.NewGuid();
            CallTraceState callTraceState = null;
            if (_configurationHelper != null && _configurationHelper.GetAppSetting("ActivateCommunicationTracing", false))
            {
                // The session id stays Guid.Empty unless all four authentication dependencies are
                // present.
                var csSessionId = Guid.Empty;
                //Authenticate CF Session
                if (_cloudContext != null && _oAuthAuthenticator != null && _cfAuthenticator != null && _idamClient != null)
                {
                    // Authentication runs on every traced request. Any exception it throws escapes
                    // BeforeSendRequest, and the call is not sent.
                    var tokenInfo = Authenticate();
                    csSessionId = _cfAuthenticator.Authenticate(tokenInfo, _cloudContext);
                }

                var action = request.Headers.Action;
                string dispatchName;
                // Reading the body consumes a Message, so request is replaced by a copy from the
                // buffer. The header below is then set on that copy, which is the one actually
                // sent.
                request = ExtractMessageRequiredDetails(request, out dispatchName);
                var startTime = DateUtility.NowForServices();
                callTraceState = new CallTraceState(csSessionId, callTraceId, startTime, action, dispatchName);
            }
            request.SetHttpHeader("x-myobarl-calltraceid", callTraceId.ToString());
            return callTraceState;
        }

        /// <summary>
        /// Choose between OAuth token or a known one
        /// </summary>
        /// <returns></returns>
        private ITokenInfo Authenticate()
        {
            // Password authentication needs both a username and a password; otherwise the token
            // comes from _idamClient.
            if (!string.IsNullOrEmpty(_cloudContext.MyUsername) && !string.IsNullOrEmpty(_cloudContext.MyPassword))
            {
                return _oAuthAuthenticator.Authenticate(_cloudContext.MyUsername, _cloudContext.MyPassword);
            }
            return _idamClient.GetTokenInfo();
        }

        private static Message ExtractMessageRequiredDetails(Message request, out string dispatchName)
        {
            dispatchName = string.Empty;
            // int.MaxValue lets the whole message be buffered whatever its size.
            MessageBuffer messageBuffer = request.CreateBufferedCopy(int.MaxValue);
            Message message = messageBuffer.CreateMessage();
            try
            {
                // The navigator reads the buffer rather than the returned copy, so the copy stays
                // unread and can still be sent.
                XPathNavigator xPathNavigator = messageBuffer.CreateNavigator();
                if (xPathNavigator.NameTable != null)
                {
                    var xpathManager = new XmlNamespaceManager(xPathNavigator.NameTable);
                    xpathManager.AddNamespace("temp", "http://tempuri.org/");
                    // Matches a name element inside a Dispatch element in the tempuri.org
                    // namespace. For example, <Dispatch><name>Save</name></Dispatch> gives the
                    // dispatch name Save.
                    var element = xPathNavigator.SelectSingleNode("//temp:Dispatch/temp:name", xpathManager);
                    if (element != null)
                    {
                        dispatchName = element.InnerXml;
                    }
                }
            }
            catch
            { }
            // Any failure while navigating is swallowed and leaves the dispatch name empty; the
            // copy is returned either way.
            return message;
        }

        public void AfterReceiveReply(ref Message reply, object correlationState)
        {
            // Only state created by a traced BeforeSendRequest passes this check, and a null
            // correlation state skips logging.
            var callTraceState = correlationState as ICallTraceState;
            if (callTraceState != null)
            {
                // The start time was taken after authentication and buffering, so the elapsed time
                // does not count those steps.
                var timeElapsed = DateUtility.NowForServices.Invoke() - callTraceState.StartTime;

                // StartTime is written in the round-trip O format, and Elapsed is in milliseconds.
                _logger.Information("SessionId={0};CorrelationId={1};StartTime={2};Elapsed={3};Action={4};DispatchName={5}",
                    callTraceState.SessionId, callTraceState.CallTraceId, callTraceState.StartTime.ToString("O"), timeElapsed.TotalMilliseconds,
                        callTraceState.Action, callTraceState.DispatchName);
            }
        }

        #endregion
    }
}
