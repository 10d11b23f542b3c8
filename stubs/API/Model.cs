// Stand-ins for the product's API assembly (VALNEVIK.Huxley.API.*): company file, licence,
// product profile, login session, validation results and claim types.
using System;

namespace VALNEVIK.Huxley.API.Core
{
    using VALNEVIK.Huxley.API.Configuration;

    public interface IApplication
    {
        Version Version { get; }
    }

    public interface ICompanyFile : IDisposable
    {
        ICompanyFileLicence Licence { get; }
    }

    public interface ICompanyFileLicence
    {
        IProductProfile ProductProfile { get; }

        Guid? DataFileGuid { get; }
    }
}

namespace VALNEVIK.Huxley.API.Core.Validation
{
    public enum Severity
    {
        Information,
        Warning,
        Error
    }

    public enum ValidationCodes
    {
        None,
        Required,
        InvalidValue,
        OutOfRange,
        Duplicate
    }

    public interface IValidationResult
    {
        Severity Severity { get; }
        string PropertyName { get; }
        ValidationCodes Code { get; }
        object BusinessObject { get; }
        object[] Parameters { get; }
    }

    [Serializable]
    public class SimpleValidationResult : IValidationResult
    {
        public Severity Severity { get; set; }
        public string PropertyName { get; set; }
        public ValidationCodes Code { get; set; }
        public object BusinessObject { get; set; }
        public object[] Parameters { get; set; }
    }
}

namespace VALNEVIK.Huxley.API.Configuration
{
    public enum ComplianceRegion
    {
        Unknown,
        AU,
        NZ
    }

    public enum ProductCode
    {
        Unknown,
        Desktop,
        Online
    }

    public enum ProductLevel
    {
        Unknown,
        Basic,
        Standard,
        Plus
    }

    public interface IProductProfile
    {
        ComplianceRegion ComplianceRegion { get; }
        ProductCode ProductCode { get; }
        ProductLevel Level { get; }
    }
}

namespace VALNEVIK.Huxley.API.Entities
{
    public interface IUser
    {
        string UserName { get; }
    }

    public interface ILoginSession
    {
        IUser User { get; }

        Guid SessionId { get; }
    }
}

namespace VALNEVIK.Huxley.API.Enums
{
    [Flags]
    public enum UIAccessFlag
    {
        None = 0,
        Read = 1,
        Write = 2,
        Admin = 4
    }

    public enum CompanyFileClaimTypes
    {
        ApplicationLicenceXml,
        DbConnectionString,
        CompanyFileId,
        CompanyFileDataFileGuid,
        UserName,
        CompanyFileLoginSession,
        FileKeyGuid,
        FileKey,
        FileCreationDate,
        ComplianceRegion,
        ProductCode,
        ProductLevel,
        UIAccessFlags,
        UserAuthenticationId
    }

    public static class CompanyFileClaimTypesExtensions
    {
        private static readonly string[] ClaimTypeNames =
        {
            "ApplicationLicenceXml", "DBconnection", "CompanyFileId", "CompanyFileDataFileId", "UserName",
            "CompanyFileSessionId", "FileKeyIdentifier", "FileKey", "FileCreationDate", "ComplianceRegion",
            "ProductCode", "ProductLevel", "UIAccessFlags", "UserAuthenticationId"
        };

        /// <summary>The claim type URI, "http://valnevik/" and the claim's name.</summary>
        public static string AsClaimTypeString(this CompanyFileClaimTypes claimType)
        {
            return "http://valnevik/" + ClaimTypeNames[(int)claimType];
        }
    }
}
