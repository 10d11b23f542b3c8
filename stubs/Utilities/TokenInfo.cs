// Stand-in for the product's OAuth token types (utilities assembly and AR.Common.oAuth).
using System;
using AR.Common.oAuth;

namespace VALNEVIK.Huxley.Utilities
{
    public interface ITokenInfo
    {
        AccessToken AccessToken { get; }
    }
}

namespace VALNEVIK.Huxley.Utilities.OAuth
{
    public class OAuthTokenInfo : ITokenInfo
    {
        public OAuthTokenInfo(AccessToken accessToken, bool isRefreshed)
        {
            AccessToken = accessToken;
            IsRefreshed = isRefreshed;
        }

        public AccessToken AccessToken { get; }

        public bool IsRefreshed { get; }
    }
}

namespace AR.Common.oAuth
{
    using System.Runtime.Serialization;

    public class AccessToken
    {
        public AccessToken(string sessionToken, DateTime expiryUtc)
        {
            SessionToken = sessionToken;
            ExpiryUtc = expiryUtc;
        }

        public string SessionToken { get; }

        public DateTime ExpiryUtc { get; }

        public bool HasExpired
        {
            get { return ExpiryUtc <= DateTime.UtcNow; }
        }
    }

    /// <summary>Serializable, so that it crosses a library proxy as itself.</summary>
    [Serializable]
    public class OAuthException : Exception
    {
        public OAuthException(string errorCode, string message, System.Net.HttpStatusCode? httpStatusCode = null, Exception innerException = null)
            : base(message, innerException)
        {
            ErrorCode = errorCode;
            HttpStatusCode = httpStatusCode;
        }

        protected OAuthException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            ErrorCode = info.GetString(nameof(ErrorCode));
            HttpStatusCode = (System.Net.HttpStatusCode?)info.GetValue(nameof(HttpStatusCode), typeof(System.Net.HttpStatusCode?));
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue(nameof(ErrorCode), ErrorCode);
            info.AddValue(nameof(HttpStatusCode), HttpStatusCode, typeof(System.Net.HttpStatusCode?));
        }

        public string ErrorCode { get; }

        public System.Net.HttpStatusCode? HttpStatusCode { get; }
    }
}
