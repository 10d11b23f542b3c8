/*
 * Round-trips both kinds of company user claims through ToClaims and back, and checks how the
 * logged-on user's id is read from the thread's principal. The test class is its own product
 * profile, passed as this to the claims constructors, so its region, code and level must come back
 * out of the claims. The principal test swaps Thread.CurrentPrincipal and restores it in a finally
 * block.
 */
using System;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using Microsoft.IdentityModel.Claims;
using VALNEVIK.Huxley.API.Configuration;
using VALNEVIK.Huxley.API.Entities;
using VALNEVIK.Huxley.API.Enums;
using VALNEVIK.Huxley.ServiceModel.Helpers;
using Xunit;

namespace VALNEVIK.Huxley.ServiceModel.Tests
{
    public class ClaimsTests : IProductProfile
    {
        public ComplianceRegion ComplianceRegion => ComplianceRegion.AU;
        public ProductCode ProductCode => ProductCode.Online;
        public ProductLevel Level => ProductLevel.Standard;

        /// <summary>
        /// A fixed UTC time, so the creation date read back can be compared exactly.
        /// </summary>
        private static readonly DateTime Created = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);

        [Fact]
        public void CompanyUserClaimsReadBackWhatToClaimsWrites()
        {
            // Every field gets a distinct value, including a read-and-write access mask and a
            // three-byte file key, so a swapped or dropped claim shows up in the comparison.
            var claims = new CompanyUserClaims("<licence />", Guid.NewGuid(), "Data Source=file.sdf", "ann", Guid.NewGuid(), Guid.NewGuid(),
                new byte[] { 1, 2, 3 }, Created, this, Guid.NewGuid(), UIAccessFlag.Read | UIAccessFlag.Write, Guid.NewGuid());

            // Reads the claims back through the constructor that takes a claim list; the issuer
            // name plays no part in the comparison.
            var read = new CompanyUserClaims(claims.ToClaims("issuer").ToList());

            Assert.Equal(
                new object[] { claims.ApplicationLicenceXml, claims.CompanyFileId, claims.DataFileGuid, claims.DbConnectionString, claims.Username, claims.CompanyFileLoginSession,
                    claims.FileKeyId, claims.FileCreationDate, claims.ComplianceRegion, claims.ProductCode, claims.ProductLevel, claims.UIAccessFlags, claims.UserAuthenticationId },
                new object[] { read.ApplicationLicenceXml, read.CompanyFileId, read.DataFileGuid, read.DbConnectionString, read.Username, read.CompanyFileLoginSession,
                    read.FileKeyId, read.FileCreationDate, read.ComplianceRegion, read.ProductCode, read.ProductLevel, read.UIAccessFlags, read.UserAuthenticationId });
            // The file key is checked on its own, as a byte array compared by content.
            Assert.Equal(claims.FileKey, read.FileKey);
        }

        [Fact]
        public void CompanyUserClaimsOAuthReadBackWhatToClaimsWritesAndNeedEveryClaim()
        {
            // The OAuth form takes no licence XML and is given a null file key here.
            var claims = new CompanyUserClaimsOAuth(Guid.NewGuid(), "Data Source=file.sdf", "ann", Guid.NewGuid(), Guid.NewGuid(), null, Created, this,
                Guid.NewGuid(), UIAccessFlag.Admin, Guid.NewGuid());

            var written = claims.ToClaims("issuer").ToList();
            var read = new CompanyUserClaimsOAuth(written);

            Assert.Equal(
                new object[] { claims.CompanyFileId, claims.CompanyDataFileId, claims.DbConnectionString, claims.Username, claims.CompanyFileLoginSession,
                    claims.FileKeyId, claims.FileCreationDate, claims.ComplianceRegion, claims.ProductCode, claims.ProductLevel, claims.UIAccessFlags, claims.UserAuthenticationId },
                new object[] { read.CompanyFileId, read.CompanyDataFileId, read.DbConnectionString, read.Username, read.CompanyFileLoginSession,
                    read.FileKeyId, read.FileCreationDate, read.ComplianceRegion, read.ProductCode, read.ProductLevel, read.UIAccessFlags, read.UserAuthenticationId });
            Assert.Equal(new byte[16], read.FileKey);

            // The shorter constructor leaves out the last three arguments; its data file id and
            // user authentication id then read back as null rather than as an empty Guid.
            var noDataFile = new CompanyUserClaimsOAuth(Guid.NewGuid(), "Data Source=file.sdf", "ann", Guid.NewGuid(), Guid.NewGuid(), null, Created, this);
            var readNoDataFile = new CompanyUserClaimsOAuth(noDataFile.ToClaims("issuer").ToList());
            Assert.Equal(new Guid?[] { null, null }, new[] { readNoDataFile.CompanyDataFileId, readNoDataFile.UserAuthenticationId });

            // Dropping just the user-name claim must make reading fail, with the missing claim
            // type named in the message.
            written.RemoveAll(c => c.ClaimType == "http://valnevik/UserName");
            Assert.Contains("http://valnevik/UserName", Assert.Throws<Exception>(() => new CompanyUserClaimsOAuth(written)).Message);
        }

        [Fact]
        public void LoggedOnUserIdComesFromTheThreadsClaimsIdentity()
        {
            // Saved so the finally block can restore it for whatever runs next on this thread.
            var principal = Thread.CurrentPrincipal;
            var helper = new ClaimsIdentityHelper();
            var userId = Guid.NewGuid();
            try
            {
                // A claims identity with an authentication type counts as authenticated, so its
                // name identifier is parsed into the user id.
                Thread.CurrentPrincipal = new GenericPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, userId.ToString()) }, "Bearer"), null);
                Assert.Equal(userId, helper.GetLoggedOnUserId());

                // The claim is parsed as a Guid, so text that is not one surfaces as a
                // FormatException rather than an ApplicationException.
                Thread.CurrentPrincipal = new GenericPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, "not a guid") }, "Bearer"), null);
                Assert.Throws<FormatException>(() => helper.GetLoggedOnUserId());

                // The same claim with no authentication type is unauthenticated and is rejected
                // with an ApplicationException.
                Thread.CurrentPrincipal = new GenericPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, userId.ToString()) }, null), null);
                Assert.Equal("The user is not authenticated.", Assert.Throws<ApplicationException>(() => helper.GetLoggedOnUserId()).Message);

                // A plain GenericIdentity is not a claims identity and is rejected with a message
                // saying so.
                Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity("ann"), null);
                Assert.Contains("not an IClaimsIdentity", Assert.Throws<ApplicationException>(() => helper.GetLoggedOnUserId()).Message);
            }
            finally
            {
                Thread.CurrentPrincipal = principal;
            }
        }
    }
}
