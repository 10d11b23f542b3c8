using System;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using VALNEVIK.Huxley.API;
using VALNEVIK.Huxley.ServiceModel.Common;
using VALNEVIK.Huxley.VersionIndependent.Utilities.Logging;

namespace VALNEVIK.Huxley.ServiceModel.ErrorHandling
{
    /// <summary>
    /// Logs each fault that a call ends in with the call trace id that the client sent, as the
    /// watcher rules; the fault itself is left to ErrorHandler.
    /// </summary>
    public class LoggingErrorHandler : IErrorHandler
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();
        private readonly IExceptionWatcher _watcher;

        public LoggingErrorHandler(IExceptionWatcher watcher)
        {
            _watcher = watcher;
        }

        public bool HandleError(Exception error)
        {
            return false;
        }

        public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
        {
            if (!_watcher.IsExceptionValidToLog(error))
            {
                return;
            }

            var message = string.Format("Fault for call trace id {0}:", CallSessionOperationContext.Current?.SessionId);
            if (_watcher.LogAsInformation(error))
            {
                Logger.InformationException(message, error);
            }
            else
            {
                Logger.ErrorException(message, error);
            }
        }
    }
}
