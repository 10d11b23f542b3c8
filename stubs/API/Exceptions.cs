// Stand-ins for the product's API assembly (VALNEVIK.Huxley.API): its exceptions, serializable so
// that they cross the wire through NetDataContractSerializer, and the exception watcher contract.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using VALNEVIK.Huxley.API.Core.Validation;

namespace VALNEVIK.Huxley.API
{
    public enum ExceptionCodes
    {
        Unknown = 0,
        MissingCompanyFileAccessToken,
        TransactionFailure,
        ValidationFailed,
        DataNotFound,
        DataChangedConflict,
        DataSessionReadOnly,
        SessionTimeout
    }

    public interface IExceptionWatcher
    {
        bool IsExceptionValidToLog(Exception e);

        bool LogAsInformation(Exception e);
    }

    [AttributeUsage(AttributeTargets.Interface)]
    public sealed class DynamicGeneratedAttribute : Attribute
    {
    }

    [Serializable]
    public class HuxleyApplicationException : Exception
    {
        public HuxleyApplicationException(ExceptionCodes exceptionCode, string message = null, Exception innerException = null)
            : base(message ?? exceptionCode.ToString(), innerException)
        {
            ExceptionCode = exceptionCode;
        }

        protected HuxleyApplicationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            ExceptionCode = (ExceptionCodes)info.GetInt32(nameof(ExceptionCode));
        }

        public ExceptionCodes ExceptionCode { get; }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue(nameof(ExceptionCode), (int)ExceptionCode);
        }
    }

    [Serializable]
    public class HuxleyValidationException : HuxleyApplicationException
    {
        public HuxleyValidationException(IEnumerable<IValidationResult> validationResults, string message)
            : base(ExceptionCodes.ValidationFailed, message)
        {
            ValidationResults = validationResults.ToList();
        }

        protected HuxleyValidationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            ValidationResults = (List<IValidationResult>)info.GetValue(nameof(ValidationResults), typeof(List<IValidationResult>));
        }

        public IList<IValidationResult> ValidationResults { get; }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue(nameof(ValidationResults), ValidationResults.ToList(), typeof(List<IValidationResult>));
        }
    }

    [Serializable]
    public class HuxleySecurityException : HuxleyApplicationException
    {
        public HuxleySecurityException(ExceptionCodes exceptionCode, Exception innerException)
            : base(exceptionCode, null, innerException)
        {
        }

        protected HuxleySecurityException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    [Serializable]
    public class HuxleyDataException : HuxleyApplicationException
    {
        public HuxleyDataException(ExceptionCodes exceptionCode, Exception innerException)
            : base(exceptionCode, null, innerException)
        {
        }

        protected HuxleyDataException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    [Serializable]
    public class HuxleyDataNotFoundException : HuxleyApplicationException
    {
        public HuxleyDataNotFoundException(string message) : base(ExceptionCodes.DataNotFound, message)
        {
        }

        protected HuxleyDataNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    [Serializable]
    public class HuxleyDataChangedConflictException : HuxleyApplicationException
    {
        public HuxleyDataChangedConflictException(string message) : base(ExceptionCodes.DataChangedConflict, message)
        {
        }

        protected HuxleyDataChangedConflictException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    [Serializable]
    public class HuxleyDataSessionReadOnlyException : HuxleyApplicationException
    {
        public HuxleyDataSessionReadOnlyException(string message) : base(ExceptionCodes.DataSessionReadOnly, message)
        {
        }

        protected HuxleyDataSessionReadOnlyException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    [Serializable]
    public class HuxleySessionTimeoutException : HuxleyApplicationException
    {
        public HuxleySessionTimeoutException(string message) : base(ExceptionCodes.SessionTimeout, message)
        {
        }

        protected HuxleySessionTimeoutException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    /// <summary>A SQL CE database error, wrapped.</summary>
    [Serializable]
    public class HuxleySqlCeException : Exception
    {
        public HuxleySqlCeException(Exception innerException)
            : base(innerException?.Message, innerException)
        {
        }

        protected HuxleySqlCeException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    /// <summary>The company file is held open by another process.</summary>
    [Serializable]
    public class FileLockedException : Exception
    {
        public FileLockedException()
            : base("The company file is locked by another user.")
        {
        }

        protected FileLockedException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
