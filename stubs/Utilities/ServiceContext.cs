// Stand-in for the product's service context types (VALNEVIK.Huxley.Utilities.ServiceContext).
using System;

namespace VALNEVIK.Huxley.Utilities.ServiceContext
{
    /// <summary>
    /// The library creates its contexts under one name and tests them under another (a network
    /// context is created with Two and read as Network; a cloud context is created with CloudService
    /// and read as Cloud or CloudClient), so each pair shares one value.
    /// </summary>
    public enum TierMode
    {
        Two = 2,
        Network = Two,
        Cloud = 3,
        CloudClient = Cloud,
        CloudService = Cloud
    }

    public interface IServiceContext
    {
        TierMode Mode { get; }

        string ApplicationLicenceXml { get; }

        string HuxleyVersion { get; }

        string GetCacheKey();
    }

    public interface ICompanyFileContext
    {
        Guid? LoginSessionId { get; }
    }

    public interface ICloudContext : IServiceContext, ICompanyFileContext
    {
        string MyUsername { get; }
        string MyPassword { get; }
        string LoggedInMyUsername { get; }
        Guid? MyUserId { get; }
        Guid? CompanyFileId { get; }
        string CompanyFileUsername { get; }
        string CompanyFilePassword { get; }
        string ServicesUrl { get; }
        string IdentityProviderUrl { get; }
    }

    public interface INetworkContext : IServiceContext, ICompanyFileContext
    {
        string Host { get; }
        int Port { get; }
        string LibraryPath { get; }
    }

    public abstract class ServiceContext : IServiceContext
    {
        protected ServiceContext(TierMode mode)
        {
            Mode = mode;
        }

        public TierMode Mode { get; }

        public string ApplicationLicenceXml { get; set; }

        /// <summary>The client's version: that of the program, else of this assembly.</summary>
        public string HuxleyVersion
        {
            get { return (System.Reflection.Assembly.GetEntryAssembly() ?? GetType().Assembly).GetName().Version.ToString(); }
        }

        public abstract string GetCacheKey();
    }
}
