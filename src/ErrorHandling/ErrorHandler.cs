using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Channels;
using VALNEVIK.Huxley.ServiceModel.Serialization;

using VALNEVIK.Huxley.API;
using VALNEVIK.Huxley.API.Core.Validation;
using VALNEVIK.Huxley.VersionIndependent.Utilities.SQL;

namespace VALNEVIK.Huxley.ServiceModel.ErrorHandling
{
	/// <summary>
	/// Extract The Exceptions so the receiver can handle them..
	/// 
    /// So, here we are roading through the InnerExceptions to look for a SqlCe Exception, which we 
    /// internally wrap in Huxley exceptions to help indicate what the problem is What we need to do is pass 
    /// this on to the host wrapped in a hosting exception.
	/// </summary>
	public class ErrorHandler : IErrorHandler
    {
        /// <summary>
        /// Must not be null: HandleError calls it for every error.
        /// </summary>
        private IExceptionWatcher _watcher;
        public ErrorHandler(IExceptionWatcher watcher)
        {
            _watcher = watcher;
        }

        #region IErrorHandler Members

        /// <summary>
        /// Handle the error.  This is where we filter the exceptions and determine if we need them or not.
        /// </summary>
        /// <param name="error"></param>
        /// <returns></returns>
        bool IErrorHandler.HandleError(Exception error)
		{
			// Mono hands this method the TargetInvocationException that wraps the service's exception.
			if (error is System.Reflection.TargetInvocationException && error.InnerException != null)
				error = error.InnerException;

			// The watcher sees the unwrapped inner exception, not the TargetInvocationException.
			if (_watcher.IsExceptionValidToLog(error))
				WriteToLog(error);

			// Returning true stops WCF aborting the session and instance context. FaultExceptions
			// return false and keep WCF's default handling.
			return !(error is FaultException);
		}

        private void WriteToLog(Exception e)
        {
            if (_watcher.LogAsInformation(e))
                VALNEVIK.Huxley.VersionIndependent.Utilities.Logging.LogManager.Logger.InformationException("Information caught in WCF error handler:", e);
            else
                VALNEVIK.Huxley.VersionIndependent.Utilities.Logging.LogManager.Logger.ErrorException("Error caught in WCF error handler:", e);
        }

        /// <summary>
        /// This is so we can enrich and change the exception before it's passed on to the client.
        /// So, here we are roading through the InnerExceptions to look for a SqlCe Exception, which we 
        /// internally wrap in Huxley exceptions to help indicate what the problem is.
        /// What we need to do is pass this on to the host wrapped in a hosting exception.
        /// </summary>
        /// <param name="error">Exception to enrich.</param>
        /// <param name="version">The Message version.</param>
        /// <param name="fault">A message that can be returned as a response.</param>
        void IErrorHandler.ProvideFault(Exception error, MessageVersion version, ref Message fault)
		{
            if (SqlCeHelper.IsSqlCeException(error))
            {
                // Contains is ordinal and case-sensitive, so the message must hold "file sharing
                // violation" exactly.
                if (!string.IsNullOrEmpty(error.Message) && error.Message.Contains("file sharing violation"))
                {
                    error = new FileLockedException();
                }
                else
                {
                    error = new HuxleySqlCeException(error);
                }
            }

            // The search starts at the inner exception. The result is only used to wrap
            // HuxleyApplicationException or ORMException; any other error keeps its current value.
            Exception sqlCEException = ExtractSqlCeException(error.InnerException);
            if (sqlCEException != null)
            {
                // Wrap the passed on exception with a SQLBusinessLayerException so that we know what has happened
                if (error is HuxleyApplicationException applicationException)
                {
                    // The application exception's own code is kept. The ORM case below has no code
                    // and uses TransactionFailure.
                    HuxleySqlCeException sqlCeEx = new HuxleySqlCeException(sqlCEException);
                    error =
                        new HuxleyDataException(applicationException.ExceptionCode, sqlCeEx);
                }
                else if (error is SD.LLBLGen.Pro.ORMSupportClasses.ORMException)
                {
                    HuxleySqlCeException sqlCeEx = new HuxleySqlCeException(sqlCEException);
                    error =
                        new HuxleyDataException(ExceptionCodes.TransactionFailure, sqlCeEx);
                }
            }

            // The whole exception is serialized as the fault detail so
            // ExceptionHandingClientMessageInspector can rebuild and rethrow it. Its type must
            // therefore be serializable by HuxleyNetDataContractSerializer.
            if (!(error is FaultException))
            {
                MessageFault f = MessageFault.CreateFault(new FaultCode("Sender"),
                    new FaultReason(error.Message),
                    error, new HuxleyNetDataContractSerializer());
                fault = Message.CreateMessage(version, f, null);
            }
            else if (error.GetType() == typeof(FaultException))
            {
                // Mono's WCF sends a plain FaultException as an internal error; its fault is built here, as .NET does.
                var faultException = (FaultException)error;
                fault = Message.CreateMessage(version, faultException.CreateMessageFault(), faultException.Action);
            }
        }

        /// <summary>
        /// Takes an exception and moves through 
        /// </summary>
        /// <param name="e">Exception to ge the Inner from.</param>
        /// <returns>Embedded SqlCeException or null.</returns>
        private Exception ExtractSqlCeException(Exception e)
        {
            // Read through the exceptions and see if we can find a SqlCEException
            for (Exception current = e; current != null; current = current.InnerException)
            {
                if (SqlCeHelper.IsSqlCeException(current))
                    return current;
            }
            return null;
        }

        #endregion
    }
}
