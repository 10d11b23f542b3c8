/*
 * Builds endpoint address strings for the gateway. Cloud addresses join the services URL, the
 * application's major.minor version, a service name, a method segment, and four tenant segments
 * taken from the company file's licence profile. The licence service and company files without a
 * licence profile get default tenant segments. Network addresses are built from host and port,
 * with defaults for missing values.
 */
namespace VALNEVIK.Huxley.ServiceModel.Proxy
{
    using System;
    using VALNEVIK.Huxley.API.Configuration;
    using VALNEVIK.Huxley.API.Core;
    using VALNEVIK.Huxley.Utilities.ServiceContext;
    
    public static class HuxleyEndPointAddress
    {
        /// <summary>
        /// Used as the method segment in place of a method name for typed wire addresses.
        /// </summary>
        public const string TypedWireCloudPathMethodSegment = "TypedWire";
        /// <summary>
        /// For this service name (compared ignoring case), the tenant segments keep their default
        /// values.
        /// </summary>
        public const string LicenceServiceName = "LicenceService";

        /// <summary>
        /// companyFile may be null, which gives default tenant segments. For version 19.3.x,
        /// service "Sales" and method "Get", the result is ServicesUrl followed by
        /// "ARL/19.3/Gateway/Sales/Get/" and then region/code/level/guid/. ServicesUrl must end
        /// with "/" because "ARL" is appended directly.
        /// </summary>
        public static string GetCloudEndPointAddress(IApplication application, ICompanyFile companyFile, ICloudContext cloudContext, string serviceName, string methodName)
        {
            if (application == null)
            {
                throw new ArgumentNullException("application");
            }

            if (cloudContext == null)
            {
                throw new ArgumentNullException("cloudContext");
            }

            if (string.IsNullOrWhiteSpace(serviceName))
            {
                throw new ArgumentException("Service name is required.", "serviceName");
            }

            if (string.IsNullOrWhiteSpace(methodName))
            {
                throw new ArgumentException("Method name is required.", "methodName");
            }

            var majorMinorVersionString = application.Version.ToString(2);
            ComplianceRegion complianceRegion;
            ProductCode productCode;
            ProductLevel productLevel;
            Guid dataFileGuid;
            ResolveCloudTenantPathSegments(serviceName, companyFile, out complianceRegion, out productCode, out productLevel, out dataFileGuid);

            var endPointUri = string.Format("{0}ARL/{1}/Gateway/{2}/{3}", cloudContext.ServicesUrl, majorMinorVersionString, serviceName, methodName);
            // Enum segments are formatted by name, or as a number when the value has no name. The
            // Guid is formatted in its hyphenated form, all zeros when unresolved, and the address
            // always ends with "/".
            return string.Format("{0}/{1}/{2}/{3}/{4}/", endPointUri, complianceRegion, productCode, productLevel, dataFileGuid);
        }

        /// <summary>
        /// Uses the same layout as GetCloudEndPointAddress, with the fixed "TypedWire" segment in
        /// the method position.
        /// </summary>
        public static string GetCloudTypedWireEndPointAddress(IApplication application, ICompanyFile companyFile, ICloudContext cloudContext, string featureServiceName)
        {
            if (application == null)
            {
                throw new ArgumentNullException("application");
            }

            if (cloudContext == null)
            {
                throw new ArgumentNullException("cloudContext");
            }

            if (string.IsNullOrWhiteSpace(featureServiceName))
            {
                throw new ArgumentException("Feature service name is required.", "featureServiceName");
            }

            var majorMinorVersionString = application.Version.ToString(2);
            ComplianceRegion complianceRegion;
            ProductCode productCode;
            ProductLevel productLevel;
            Guid dataFileGuid;
            ResolveCloudTenantPathSegments(featureServiceName, companyFile, out complianceRegion, out productCode, out productLevel, out dataFileGuid);

            var endPointUri = string.Format("{0}ARL/{1}/Gateway/{2}/{3}", cloudContext.ServicesUrl, majorMinorVersionString, featureServiceName, TypedWireCloudPathMethodSegment);
            return string.Format("{0}/{1}/{2}/{3}/{4}/", endPointUri, complianceRegion, productCode, productLevel, dataFileGuid);
        }

        public static string GetNetworkEndPointAddress(INetworkContext networkContext)
        {
            // An empty host becomes "localhost", and a zero or negative port becomes 6961.
            var host = string.IsNullOrEmpty(networkContext.Host) ? "localhost" : networkContext.Host;
            var port = networkContext.Port <= 0 ? 6961 : networkContext.Port;
            return string.Format("http://{0}:{1}/", host, port);
        }

        /// <summary>
        /// All out values are set to defaults first, so each return path leaves them assigned.
        /// </summary>
        private static void ResolveCloudTenantPathSegments(
            string serviceName,
            ICompanyFile companyFile,
            out ComplianceRegion complianceRegion,
            out ProductCode productCode,
            out ProductLevel productLevel,
            out Guid dataFileGuid)
        {
            complianceRegion = default(ComplianceRegion);
            productCode = default(ProductCode);
            productLevel = default(ProductLevel);
            dataFileGuid = Guid.Empty;

            if (string.Compare(serviceName, LicenceServiceName, StringComparison.OrdinalIgnoreCase) == 0)
            {
                return;
            }

            // Every link in the chain must be non-null, or all four segments stay at their
            // defaults; a null DataFileGuid alone becomes Guid.Empty.
            if (companyFile != null && companyFile.Licence != null && companyFile.Licence.ProductProfile != null)
            {
                complianceRegion = companyFile.Licence.ProductProfile.ComplianceRegion;
                productCode = companyFile.Licence.ProductProfile.ProductCode;
                productLevel = companyFile.Licence.ProductProfile.Level;
                dataFileGuid = companyFile.Licence.DataFileGuid ?? Guid.Empty;
            }
        }
    }
}
