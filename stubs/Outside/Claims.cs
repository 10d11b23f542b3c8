// Stand-in for Windows Identity Foundation 3.5's claims types (Microsoft.IdentityModel.Claims),
// which no package serves: a claim, the claim type and value type URIs the library uses, and the
// claims identity that a host puts on the thread.
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;

namespace Microsoft.IdentityModel.Claims
{
    public class Claim
    {
        public Claim(string claimType, string value)
            : this(claimType, value, ClaimValueTypes.String, null, null)
        {
        }

        public Claim(string claimType, string value, string valueType, string issuer, string originalIssuer)
        {
            ClaimType = claimType;
            Value = value;
            ValueType = valueType;
            Issuer = issuer;
            OriginalIssuer = originalIssuer;
        }

        public string ClaimType { get; }
        public string Value { get; }
        public string ValueType { get; }
        public string Issuer { get; }
        public string OriginalIssuer { get; }
    }

    public static class ClaimTypes
    {
        public const string NameIdentifier = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier";
    }

    public static class ClaimValueTypes
    {
        public const string String = "http://www.w3.org/2001/XMLSchema#string";
        public const string Base64Binary = "http://www.w3.org/2001/XMLSchema#base64Binary";
        public const string DateTime = "http://www.w3.org/2001/XMLSchema#dateTime";
    }

    public interface IClaimsIdentity : IIdentity
    {
        IList<Claim> Claims { get; }
    }

    /// <summary>Authenticated when it has an authentication type; its name is the name identifier
    /// claim's value.</summary>
    public class ClaimsIdentity : IClaimsIdentity
    {
        public ClaimsIdentity(IEnumerable<Claim> claims, string authenticationType)
        {
            Claims = claims.ToList();
            AuthenticationType = authenticationType;
        }

        public IList<Claim> Claims { get; }

        public string AuthenticationType { get; }

        public bool IsAuthenticated => !string.IsNullOrEmpty(AuthenticationType);

        public string Name => Claims.FirstOrDefault(c => c.ClaimType == ClaimTypes.NameIdentifier)?.Value;
    }
}
