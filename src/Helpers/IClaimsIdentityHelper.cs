/*
 * Contract for reading the logged-on user's id and the value of a single claim by claim type.
 */
using System;

namespace VALNEVIK.Huxley.ServiceModel.Helpers
{
    public interface IClaimsIdentityHelper
    {
        Guid GetLoggedOnUserId();
        string GetSingleClaim(string claimType);
    }
}
