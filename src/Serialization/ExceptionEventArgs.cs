/*
 * Carries the exception that is passed to a serializer's Error event handlers.
 */
using System;

namespace VALNEVIK.Huxley.ServiceModel.Serialization
{
    public class ExceptionEventArgs : EventArgs
    {
        public ExceptionEventArgs(
            Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; private set; }
    }
}
