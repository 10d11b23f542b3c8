/*
 * Checks how endpoint addresses are built from a service context and the licence data. The test
 * class itself acts as the application, company file, licence and product profile, so each
 * property below becomes one segment of the expected cloud URL. The cloud tests compare whole
 * address strings. The network test checks the host and port defaults, and the last test checks
 * which parameter name each refused argument reports.
 */
using System;
using VALNEVIK.Huxley.API.Configuration;
using VALNEVIK.Huxley.API.Core;
using VALNEVIK.Huxley.ServiceModel.Proxy;
using Xunit;

namespace VALNEVIK.Huxley.ServiceModel.Tests
{
    public class EndPointAddressTests : IApplication, ICompanyFile, ICompanyFileLicence, IProductProfile
    {
        /// <summary>
        /// This is a new GUID for each run, so the expected URLs append it rather than spelling it
        /// out. The explicit ICompanyFileLicence property returns it as the licence's data file.
        /// </summary>
        private static readonly Guid DataFileGuid = Guid.NewGuid();
        private readonly CloudContext _context = new CloudContext { ServicesUrl = "https://services.example/" };

        /// <summary>
        /// Only major and minor appear in the expected URLs: 2026, 3, 1 becomes the segment 2026.3.
        /// </summary>
        public Version Version => new Version(2026, 3, 1);
        public ICompanyFileLicence Licence => this;
        public IProductProfile ProductProfile => this;
        Guid? ICompanyFileLicence.DataFileGuid => DataFileGuid;
        public ComplianceRegion ComplianceRegion => ComplianceRegion.NZ;
        public ProductCode ProductCode => ProductCode.Desktop;
        public ProductLevel Level => ProductLevel.Plus;
        public void Dispose() { }

        [Fact]
        public void CloudAddressesCarryTheTenantSegmentsOfTheLicence()
        {
            // Segments in order are: services URL, ARL, version, Gateway, service name, method
            // name, region, product code, level and data file GUID. Each ends with a slash. The
            // typed-wire form puts TypedWire where the method name goes.
            Assert.Equal("https://services.example/ARL/2026.3/Gateway/Sales/Dispatch/NZ/Desktop/Plus/" + DataFileGuid + "/",
                HuxleyEndPointAddress.GetCloudEndPointAddress(this, this, _context, "Sales", "Dispatch"));
            Assert.Equal("https://services.example/ARL/2026.3/Gateway/Sales/TypedWire/NZ/Desktop/Plus/" + DataFileGuid + "/",
                HuxleyEndPointAddress.GetCloudTypedWireEndPointAddress(this, this, _context, "Sales"));
        }

        [Fact]
        public void LicenceServiceAndMissingFileGetDefaultSegments()
        {
            // The service named LicenceService gets Unknown for region, product and level and the
            // empty GUID, even though a full licence is passed. A null company file in the
            // typed-wire call gives the same defaults.
            Assert.Equal("https://services.example/ARL/2026.3/Gateway/LicenceService/Dispatch/Unknown/Unknown/Unknown/" + Guid.Empty + "/",
                HuxleyEndPointAddress.GetCloudEndPointAddress(this, this, _context, "LicenceService", "Dispatch"));
            Assert.Equal("https://services.example/ARL/2026.3/Gateway/Sales/TypedWire/Unknown/Unknown/Unknown/" + Guid.Empty + "/",
                HuxleyEndPointAddress.GetCloudTypedWireEndPointAddress(this, null, _context, "Sales"));
        }

        [Fact]
        public void NetworkAddressDefaultsToLocalhostAndPort6961()
        {
            // An explicit host and port are used as given, over plain http.
            Assert.Equal("http://server:7000/", HuxleyEndPointAddress.GetNetworkEndPointAddress(new NetworkContext("server", 7000)));
            // A null host and port 0 fall back to localhost and 6961.
            Assert.Equal("http://localhost:6961/", HuxleyEndPointAddress.GetNetworkEndPointAddress(new NetworkContext(null, 0)));
        }

        [Fact]
        public void MissingArgumentsAreRefused()
        {
            // Null objects throw ArgumentNullException, while blank, empty or null names throw
            // ArgumentException. Each exception names the parameter that was rejected.
            Assert.Equal("application", Assert.Throws<ArgumentNullException>(() => HuxleyEndPointAddress.GetCloudEndPointAddress(null, this, _context, "Sales", "Dispatch")).ParamName);
            Assert.Equal("cloudContext", Assert.Throws<ArgumentNullException>(() => HuxleyEndPointAddress.GetCloudTypedWireEndPointAddress(this, this, null, "Sales")).ParamName);
            Assert.Equal("serviceName", Assert.Throws<ArgumentException>(() => HuxleyEndPointAddress.GetCloudEndPointAddress(this, this, _context, " ", "Dispatch")).ParamName);
            Assert.Equal("methodName", Assert.Throws<ArgumentException>(() => HuxleyEndPointAddress.GetCloudEndPointAddress(this, this, _context, "Sales", "")).ParamName);
            Assert.Equal("featureServiceName", Assert.Throws<ArgumentException>(() => HuxleyEndPointAddress.GetCloudTypedWireEndPointAddress(this, this, _context, null)).ParamName);
        }
    }
}
