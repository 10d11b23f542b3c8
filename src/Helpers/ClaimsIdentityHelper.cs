/*
 * Reads claims from the current thread principal, which must be an authenticated IClaimsIdentity,
 * and derives the logged-on user's id by parsing the NameIdentifier claim as a GUID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.IdentityModel.Claims;

namespace VALNEVIK.Huxley.ServiceModel.Helpers
{
    public class ClaimsIdentityHelper : IClaimsIdentityHelper
    {
        public Guid GetLoggedOnUserId()
        {
            var nameIdentifierClaim = GetSingleClaim(ClaimTypes.NameIdentifier);
            Guid userId;
            // A claim value that Guid.TryParse rejects raises a FormatException that names the
            // value.
            if (!Guid.TryParse(nameIdentifierClaim, out userId))
            {
                throw new FormatException(string.Format("The value of the {0} claim, '{1}', is not a valid GUID.", ClaimTypes.NameIdentifier, nameIdentifierClaim));
            }
            return userId;
        }

        public string GetSingleClaim(string claimType)
        {
            // SingleOrDefault throws if the identity holds more than one claim of this type; a
            // missing claim gives the ApplicationException below.
            var claim = GetThreadClaims().SingleOrDefault(c => c.ClaimType == claimType);
            if (claim == null)
            {
                throw new ApplicationException("The current IClaimsIdentity does not contain a '" + claimType + "' claim.");
            }
            return claim.Value;
        }

        private IEnumerable<Claim> GetThreadClaims()
        {
            var identity = System.Threading.Thread.CurrentPrincipal.Identity as IClaimsIdentity;
            if (identity == null)
            {
                throw new ApplicationException("The current identity is not an IClaimsIdentity - looks like Auth is not working.");
            }
            if (!identity.IsAuthenticated)
            {
                throw new ApplicationException("The user is not authenticated.");
            }
            return identity.Claims;
        }
    }
}
