using System.Reflection;

namespace VALNEVIK.Huxley.ServiceModel.Compression
{
    public static class VersionFinder
    {
        public static string GetAssemblyVersion()
        {
            return GetAssemblyVersion(Assembly.GetExecutingAssembly());
        }

        public static string GetAssemblyVersion(Assembly assembly)
        {
            var version = assembly.GetName().Version;
            return string.Format("{0}.{1}.{2}.{3}", version.Major, version.Minor, version.Build,
                                     version.Revision);
        }
    }
}
