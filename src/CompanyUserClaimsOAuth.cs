/*
 * Carries the company-file details of a signed-in user and converts them to and from a set of
 * claims. Two constructors take the values directly, and one of these reads the user name and
 * session id from a login session; the third parses the values back out of claims. ToClaims writes
 * one claim per property and leaves out the data-file id when it is null. The claims constructor
 * reads the same claim types, so the two must keep their claim types and text formats in step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.IdentityModel.Claims;
using VALNEVIK.Huxley.API;
using VALNEVIK.Huxley.API.Configuration;
using VALNEVIK.Huxley.API.Entities;
using VALNEVIK.Huxley.API.Enums;

namespace VALNEVIK.Huxley.ServiceModel
{
    public class CompanyUserClaimsOAuth
    {
        public Guid CompanyFileId { get; private set; }
        /// <summary>
        /// The only property with a public setter, so it can be changed after construction.
        /// </summary>
        public Guid? CompanyDataFileId { get; set; }
        public string DbConnectionString { get; private set; }
        public string Username { get; private set; }
        public Guid CompanyFileLoginSession { get; private set; }
        /// <summary>
        /// Set only by the login-session constructor; the other two constructors leave it null.
        /// </summary>
        public ILoginSession Session { get; private set; }
        public Guid FileKeyId { get; private set; }
        public byte[] FileKey { get; private set; }
        public DateTime FileCreationDate { get; private set; }
        public ComplianceRegion ComplianceRegion { get; private set; }
        public ProductCode ProductCode { get; private set; }
        public ProductLevel ProductLevel { get; private set; }
        public UIAccessFlag UIAccessFlags { get; private set; }
        public Guid? UserAuthenticationId { get; private set; }

        public CompanyUserClaimsOAuth(Guid companyFileId,
            string dbConnectionString,
            string username,
            Guid companyFileLoginSession,
            Guid fileKeyId,
            byte[] fileKey,
            DateTime fileCreationDate,
            IProductProfile productProfile,
            Guid? dataFileGuid = null,
            UIAccessFlag uiAccessFlag = UIAccessFlag.None,
            Guid? userAuthenticationId = null)
        {
            // The data-file id is optional and stays null unless it is given.
            this.CompanyFileId = companyFileId;
            this.CompanyDataFileId = dataFileGuid;
            this.DbConnectionString = dbConnectionString;
            this.Username = username;
            this.CompanyFileLoginSession = companyFileLoginSession;
            this.FileKeyId = fileKeyId;
            // A null key becomes a new 16-byte array, so ToClaims can always Base64-encode
            // FileKey.
            this.FileKey = fileKey ?? new byte[16];
            this.FileCreationDate = fileCreationDate;
            // Without a product profile, region, code and level all fall back to Unknown.
            this.ComplianceRegion = (productProfile != null) ? productProfile.ComplianceRegion : ComplianceRegion.Unknown;
            this.ProductCode = (productProfile != null) ? productProfile.ProductCode : ProductCode.Unknown;
            this.ProductLevel = (productProfile != null) ? productProfile.Level : ProductLevel.Unknown;
            this.UIAccessFlags = uiAccessFlag;
            this.UserAuthenticationId = userAuthenticationId;
        }

        /// <summary>
        /// Unlike the first constructor, takes the user name and session id from the login session
        /// and keeps the session itself.
        /// </summary>
        public CompanyUserClaimsOAuth(string applicationLicenceXml, 
            Guid companyFileId,
            string dbConnectionString,
            ILoginSession session,
            Guid fileKeyId,
            byte[] fileKey,
            DateTime fileCreationDate,
            IProductProfile productProfile,
            Guid? dataFileGuid = null,
            UIAccessFlag uiAccessFlag = UIAccessFlag.None,
            Guid? userAuthenticationId = null)
        {
            this.CompanyFileId = companyFileId;
            this.CompanyDataFileId = dataFileGuid;
            this.DbConnectionString = dbConnectionString;
            // Throws if session or its User is null.
            this.Username = session.User.UserName;
            this.CompanyFileLoginSession = session.SessionId;
            this.Session = session;
            this.FileKeyId = fileKeyId;
            this.FileKey = fileKey ?? new byte[16];
            this.FileCreationDate = fileCreationDate;
            this.ComplianceRegion = (productProfile != null) ? productProfile.ComplianceRegion : ComplianceRegion.Unknown;
            this.ProductCode = (productProfile != null) ? productProfile.ProductCode : ProductCode.Unknown;
            this.ProductLevel = (productProfile != null) ? productProfile.Level : ProductLevel.Unknown;
            this.UIAccessFlags = uiAccessFlag;
            this.UserAuthenticationId = userAuthenticationId;
        }

        /// <summary>
        /// The UserAuthenticationId claim is required as well: EnsureClaim throws when it is
        /// absent, even though its value may be empty.
        /// </summary>
        public CompanyUserClaimsOAuth(ICollection<Claim> claims)
        {
            // Every claim but the data-file id must be present. A claim that is missing or
            // appears twice throws.
            this.DbConnectionString = EnsureClaim(claims, "http://valnevik/DBconnection");
            // A value that is present but is not a Guid becomes Guid.Empty rather than throwing,
            // because EnsureGuidClaim parses it.
            this.CompanyFileId = EnsureGuidClaim(claims, "http://valnevik/CompanyFileId");
            // A missing data-file id is written as an absent claim by ToClaims, and read back as null.
            this.CompanyDataFileId = claims.Any(c => c.ClaimType == "http://valnevik/CompanyFileDataFileId")
                ? EnsureGuidClaim(claims, "http://valnevik/CompanyFileDataFileId") : (Guid?)null;
            this.Username = EnsureClaim(claims, "http://valnevik/UserName");
            this.CompanyFileLoginSession = EnsureGuidClaim(claims, "http://valnevik/CompanyFileSessionId");
            this.FileKeyId = EnsureGuidClaim(claims, "http://valnevik/FileKeyIdentifier");
            // The key travels as Base64 claim text; a value that is not valid Base64 throws
            // FormatException.
            this.FileKey = Convert.FromBase64String(EnsureClaim(claims, "http://valnevik/FileKey"));
            // Reads the round-trip "o" text written by ToClaims; RoundtripKind keeps the UTC,
            // local or unspecified kind of the original date.
            this.FileCreationDate = DateTime.Parse(EnsureClaim(claims, "http://valnevik/FileCreationDate"), null, DateTimeStyles.RoundtripKind);
            // Each enum is parsed from the name that ToClaims wrote; an unknown name makes
            // Enum.Parse throw.
            this.ComplianceRegion = (ComplianceRegion)Enum.Parse(typeof(ComplianceRegion), EnsureClaim(claims, "http://valnevik/ComplianceRegion"));
            this.ProductCode = (ProductCode)Enum.Parse(typeof(ProductCode), EnsureClaim(claims, "http://valnevik/ProductCode"));
            this.ProductLevel = (ProductLevel)Enum.Parse(typeof(ProductLevel), EnsureClaim(claims, "http://valnevik/ProductLevel"));
            this.UIAccessFlags = (UIAccessFlag)Enum.Parse(typeof(UIAccessFlag), EnsureClaim(claims, "http://valnevik/UIAccessFlags"));
            // A null id is written as an empty value by ToClaims, and read back as null.
            this.UserAuthenticationId = EnsureClaim(claims, "http://valnevik/UserAuthenticationId") == string.Empty
                ? (Guid?)null : EnsureGuidClaim(claims, "http://valnevik/UserAuthenticationId");
        }

        public IEnumerable<Claim> ToClaims(string issuerName)
        {
            // Every claim except FileKeyIdentifier carries the issuer name as both its issuer and
            // its original issuer; FileKeyIdentifier is built with only a type and a value.
            var claims = new List<Claim>
            {
                new Claim("http://valnevik/CompanyFileId", CompanyFileId.ToString(), ClaimValueTypes.String, issuerName, issuerName),
                new Claim("http://valnevik/DBconnection", DbConnectionString, ClaimValueTypes.String, issuerName, issuerName),
                new Claim("http://valnevik/UserName", Username, ClaimValueTypes.String, issuerName, issuerName),
                new Claim("http://valnevik/CompanyFileSessionId", CompanyFileLoginSession.ToString(), ClaimValueTypes.String, issuerName, issuerName),
                new Claim("http://valnevik/FileKeyIdentifier", FileKeyId.ToString()),
                new Claim("http://valnevik/FileKey", Convert.ToBase64String(FileKey), ClaimValueTypes.Base64Binary, issuerName, issuerName),
                new Claim("http://valnevik/FileCreationDate", FileCreationDate.ToString("o"), ClaimValueTypes.DateTime, issuerName, issuerName),
                new Claim("http://valnevik/ComplianceRegion", ComplianceRegion.ToString(), ClaimValueTypes.String, issuerName, issuerName),
                new Claim("http://valnevik/ProductCode", ProductCode.ToString(), ClaimValueTypes.String, issuerName, issuerName),
                new Claim("http://valnevik/ProductLevel", ProductLevel.ToString(), ClaimValueTypes.String, issuerName, issuerName),
                new Claim("http://valnevik/UIAccessFlags", UIAccessFlags.ToString(), ClaimValueTypes.String, issuerName, issuerName),
                new Claim("http://valnevik/UserAuthenticationId", UserAuthenticationId.ToString(), ClaimValueTypes.String, issuerName, issuerName)
            };

            if (CompanyDataFileId != null)
            {
                claims.Add(new Claim("http://valnevik/CompanyFileDataFileId", CompanyDataFileId.ToString(), ClaimValueTypes.String, issuerName, issuerName));
            }

            // The list holds twelve claims, or thirteen when there is a data-file id.
            return claims;
        }

        /// <summary>
        /// Returns the value of the single claim of the given type. It throws with the claim type
        /// in the message when none matches, and Single throws InvalidOperationException when two
        /// or more match.
        /// </summary>
        static string EnsureClaim(IEnumerable<Claim> claims, string claimType)
        {
            // Materialised once, so the emptiness test and Single do not enumerate the claims
            // twice.
            var matchingClaims = claims.Where(c => c.ClaimType == claimType).ToArray();
            if (!matchingClaims.Any())
            {
                throw new Exception($"The current {nameof(IClaimsIdentity)} does not contain a '{claimType}' claim.");
            }
            return matchingClaims.Single().Value;
        }

        /// <summary>
        /// Reads the claim through EnsureClaim, so a missing claim still throws, but text that
        /// Guid.TryParse rejects gives Guid.Empty. Example: a value of "abc" yields
        /// 00000000-0000-0000-0000-000000000000.
        /// </summary>
        static Guid EnsureGuidClaim(IEnumerable<Claim> claims, string claimType)
        {
            var strValue = EnsureClaim(claims, claimType);
            if (Guid.TryParse(strValue, out Guid guidResult))
            {
                return guidResult;
            }
            return Guid.Empty;
        }
    }
}
