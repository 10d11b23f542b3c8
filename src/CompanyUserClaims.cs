/*
 * Carries one company-file user's login facts and turns them into a flat set of claims and back
 * again. Two constructors take the values directly, one of them reading the user name and login
 * session id from an ILoginSession, and a third rebuilds them from claims. ToClaims writes each
 * property as one claim in a text form that the claims constructor parses again: Guid text, Base64
 * for the key, round-trip "o" dates and enum names. EnsureClaim and EnsureGuidClaim require each
 * claim type to be present exactly once, so a set produced by ToClaims can be fed straight back
 * in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.IdentityModel.Claims;
using VALNEVIK.Huxley.API.Configuration;
using VALNEVIK.Huxley.API.Entities;
using VALNEVIK.Huxley.API.Enums;

namespace VALNEVIK.Huxley.ServiceModel
{
	public class CompanyUserClaims
	{
		public string ApplicationLicenceXml { get; private set; }

		public Guid CompanyFileId { get; private set; }

		public Guid DataFileGuid { get; set; }

		public string DbConnectionString { get; private set; }

		public string Username { get; private set; }

		public Guid CompanyFileLoginSession { get; private set; }

		/// <summary>
		/// Set only by the ILoginSession constructor and never written by ToClaims, so an instance
		/// rebuilt from claims has a null Session.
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

		/// <summary>
		/// Takes the user name and login session id as plain values and leaves Session null; a null
		/// productProfile gives the default value of each of the three product enums.
		/// </summary>
		public CompanyUserClaims(
			string applicationLicenceXml,
			Guid companyFileId,
			string dbConnectionString,
			string username,
			Guid companyFileLoginSession,
			Guid fileKeyId,
			byte[] fileKey,
			DateTime fileCreationDate,
			IProductProfile productProfile,
			Guid dataFileGuid,
			UIAccessFlag uiAccessFlags,
			Guid? userAuthenticationId
			)
		{
			ApplicationLicenceXml = applicationLicenceXml;
			CompanyFileId = companyFileId;
			DbConnectionString = dbConnectionString;
			Username = username;
			CompanyFileLoginSession = companyFileLoginSession;
			FileKeyId = fileKeyId;
			// A null key is replaced by a 16-byte array, so ToClaims can Base64-encode FileKey
			// without being handed a null.
			FileKey = fileKey ?? new byte[16];
			FileCreationDate = fileCreationDate;
			ComplianceRegion = productProfile?.ComplianceRegion ?? default(ComplianceRegion);
			ProductCode = productProfile?.ProductCode ?? default(ProductCode);
			ProductLevel = productProfile?.Level ?? default(ProductLevel);
			DataFileGuid = dataFileGuid;
			UIAccessFlags = uiAccessFlags;
			UserAuthenticationId = userAuthenticationId;
		}

		public CompanyUserClaims(
			string applicationLicenceXml,
			Guid companyFileId,
			string dbConnectionString,
			ILoginSession session,
			Guid fileKeyId,
			byte[] fileKey,
			DateTime fileCreationDate,
			IProductProfile productProfile,
			Guid dataFileGuid,
			UIAccessFlag uiAccessFlags,
			Guid? userAuthenticationId
			)
		{
			ApplicationLicenceXml = applicationLicenceXml;
			CompanyFileId = companyFileId;
			DbConnectionString = dbConnectionString;
			// session and its User must not be null, because the user name and login session id
			// are read from them here.
			Username = session.User.UserName;
			CompanyFileLoginSession = session.SessionId;
			Session = session;
			FileKeyId = fileKeyId;
			FileKey = fileKey ?? new byte[16];
			FileCreationDate = fileCreationDate;
			ComplianceRegion = productProfile?.ComplianceRegion ?? default(ComplianceRegion);
			ProductCode = productProfile?.ProductCode ?? default(ProductCode);
			ProductLevel = productProfile?.Level ?? default(ProductLevel);
			DataFileGuid = dataFileGuid;
			UIAccessFlags = uiAccessFlags;
			UserAuthenticationId = userAuthenticationId;
		}

		/// <summary>
		/// Every claim type read here must appear exactly once, or EnsureClaim throws; malformed
		/// Base64, date or enum text makes the parse calls throw, while malformed Guid text only
		/// becomes Guid.Empty.
		/// </summary>
		public CompanyUserClaims(ICollection<Claim> claims)
		{
			ApplicationLicenceXml = EnsureClaim(claims, CompanyFileClaimTypes.ApplicationLicenceXml.AsClaimTypeString());
			DbConnectionString = EnsureClaim(claims, CompanyFileClaimTypes.DbConnectionString.AsClaimTypeString());
			CompanyFileId = EnsureGuidClaim(claims, CompanyFileClaimTypes.CompanyFileId.AsClaimTypeString());
			DataFileGuid = EnsureGuidClaim(claims, CompanyFileClaimTypes.CompanyFileDataFileGuid.AsClaimTypeString());
			Username = EnsureClaim(claims, CompanyFileClaimTypes.UserName.AsClaimTypeString());
			CompanyFileLoginSession = EnsureGuidClaim(claims, CompanyFileClaimTypes.CompanyFileLoginSession.AsClaimTypeString());
			FileKeyId = EnsureGuidClaim(claims, CompanyFileClaimTypes.FileKeyGuid.AsClaimTypeString());
			FileKey = Convert.FromBase64String(EnsureClaim(claims, CompanyFileClaimTypes.FileKey.AsClaimTypeString()));
			// RoundtripKind keeps the DateTimeKind that the "o" format wrote in ToClaims, so a UTC
			// creation date reads back as UTC rather than being shifted to local time.
			FileCreationDate = DateTime.Parse(EnsureClaim(claims, CompanyFileClaimTypes.FileCreationDate.AsClaimTypeString()), null, DateTimeStyles.RoundtripKind);
			// Enum.Parse accepts the name, comma-separated name list or number that Enum.ToString
			// writes, so the four enum claims round-trip.
			ComplianceRegion = (ComplianceRegion)Enum.Parse(typeof(ComplianceRegion), EnsureClaim(claims, CompanyFileClaimTypes.ComplianceRegion.AsClaimTypeString()));
			ProductCode = (ProductCode)Enum.Parse(typeof(ProductCode), EnsureClaim(claims, CompanyFileClaimTypes.ProductCode.AsClaimTypeString()));
			ProductLevel = (ProductLevel)Enum.Parse(typeof(ProductLevel), EnsureClaim(claims, CompanyFileClaimTypes.ProductLevel.AsClaimTypeString()));
			UIAccessFlags = (UIAccessFlag)Enum.Parse(typeof(UIAccessFlag), EnsureClaim(claims, CompanyFileClaimTypes.UIAccessFlags.AsClaimTypeString()));
			// ToClaims writes a null UserAuthenticationId as an empty string, which fails to parse
			// and comes back here as Guid.Empty, not null.
			UserAuthenticationId = EnsureGuidClaim(claims, CompanyFileClaimTypes.UserAuthenticationId.AsClaimTypeString());
		}

		/// <summary>
		/// Emits one claim per property, fourteen in all, leaving Session out; all except the
		/// FileKeyGuid claim, which uses the two-argument constructor, take issuerName as both
		/// issuer and original issuer.
		/// </summary>
		public IEnumerable<Claim> ToClaims(string issuerName)
		{
			return new List<Claim>
			{
				new Claim(CompanyFileClaimTypes.ApplicationLicenceXml.AsClaimTypeString(), ApplicationLicenceXml, ClaimValueTypes.String, issuerName, issuerName),
				new Claim(CompanyFileClaimTypes.CompanyFileId.AsClaimTypeString(), CompanyFileId.ToString(), ClaimValueTypes.String, issuerName, issuerName),
				new Claim(CompanyFileClaimTypes.CompanyFileDataFileGuid.AsClaimTypeString(), DataFileGuid.ToString(), ClaimValueTypes.String, issuerName, issuerName),
				new Claim(CompanyFileClaimTypes.DbConnectionString.AsClaimTypeString(), DbConnectionString, ClaimValueTypes.String, issuerName, issuerName),
				new Claim(CompanyFileClaimTypes.UserName.AsClaimTypeString(), Username, ClaimValueTypes.String, issuerName, issuerName),
				new Claim(CompanyFileClaimTypes.CompanyFileLoginSession.AsClaimTypeString(), CompanyFileLoginSession.ToString(), ClaimValueTypes.String, issuerName, issuerName),
				new Claim(CompanyFileClaimTypes.FileKeyGuid.AsClaimTypeString(), FileKeyId.ToString()),
				new Claim(CompanyFileClaimTypes.FileKey.AsClaimTypeString(), Convert.ToBase64String(FileKey),ClaimValueTypes.Base64Binary, issuerName, issuerName ),
				new Claim(CompanyFileClaimTypes.FileCreationDate.AsClaimTypeString(), FileCreationDate.ToString("o"),ClaimValueTypes.DateTime, issuerName, issuerName ),
				new Claim(CompanyFileClaimTypes.ComplianceRegion.AsClaimTypeString(), ComplianceRegion.ToString(), ClaimValueTypes.String, issuerName, issuerName),
				new Claim(CompanyFileClaimTypes.ProductCode.AsClaimTypeString(), ProductCode.ToString(), ClaimValueTypes.String, issuerName, issuerName),
				new Claim(CompanyFileClaimTypes.ProductLevel.AsClaimTypeString(), ProductLevel.ToString(), ClaimValueTypes.String, issuerName, issuerName),
				new Claim(CompanyFileClaimTypes.UIAccessFlags.AsClaimTypeString(), UIAccessFlags.ToString(), ClaimValueTypes.String, issuerName, issuerName),
				new Claim(CompanyFileClaimTypes.UserAuthenticationId.AsClaimTypeString(), UserAuthenticationId.ToString(), ClaimValueTypes.String, issuerName, issuerName)
			};
		}

		/// <summary>
		/// Matches ClaimType by exact, case-sensitive comparison. No match throws an Exception
		/// naming the type, and two or more matches make Single throw InvalidOperationException.
		/// </summary>
		private static string EnsureClaim(IEnumerable<Claim> claims, string claimType)
		{
			var matchedClaims = claims.Where(c => c.ClaimType == claimType).ToArray();

			if (!matchedClaims.Any())
			{
				throw new Exception("The current IClaimsIdentity does not contain a '" + claimType + "' claim.");
			}

			return matchedClaims.Single().Value;
		}

		/// <summary>
		/// Text that Guid.TryParse rejects, an empty value included, yields Guid.Empty instead of
		/// an error, but a missing claim still throws from EnsureClaim.
		/// </summary>
		private static Guid EnsureGuidClaim(IEnumerable<Claim> claims, string claimType)
		{
			Guid guid;
			return Guid.TryParse(EnsureClaim(claims, claimType), out guid) ? guid : Guid.Empty;
		}
	}
}
