/*
 * Client inspector that logs the SOAP action of each outgoing request when the
 * ActivateTypedWireCallLogging setting is on. It never changes messages and returns no correlation
 * state, so AfterReceiveReply has nothing to do.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;

using VALNEVIK.Huxley.Utilities;
using VALNEVIK.Huxley.Utilities.Context;
using VALNEVIK.Huxley.Utilities.Extensions;
using VALNEVIK.Huxley.VersionIndependent.Utilities.Logging;

namespace VALNEVIK.Huxley.ServiceModel.MessageInspectors
{
    public class TypedWireCallLoggingMessageInspector : IClientMessageInspector
    {
        /// <summary>
        /// The logger is static and shared by all instances, so SetLogger replaces it for all of
        /// them.
        /// </summary>
        private static ILogger _logger =
            LogManager.GetLogger("TypedWireCallLogging");

        private readonly IConfigurationHelper _configurationHelper;

        #region Constructors

        internal static void SetLogger(ILogger logger) { _logger = logger; }

        public TypedWireCallLoggingMessageInspector(IConfigurationHelper configurationHelper)
        {
            _configurationHelper = configurationHelper;
        }

        #endregion

        #region Implementation of IClientMessageInspector

        public object BeforeSendRequest(ref Message request, IClientChannel channel)
        {
            // With no configuration helper, nothing is logged.
            if (_configurationHelper != null && _configurationHelper.GetAppSetting("ActivateTypedWireCallLogging", false))
            {
                // Null-conditional access means a null request or header collection logs an empty
                // action instead of throwing.
                var action = request?.Headers?.Action;

                _logger.Information("TypedWire Call Action={0}", action ?? string.Empty);
            }
            return null;
        }

        public void AfterReceiveReply(ref Message reply, object correlationState)
        {
            // nothing to do here, but it is part of the interface
        }

        #endregion
    }
}
