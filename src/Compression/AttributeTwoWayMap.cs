/*
 * Builds a shared table that pairs short brace tokens such as {{MG}} with long data contract
 * namespaces and assembly-qualified names, and hands it to the StringTwoWayMap base. The version
 * and public key token fields are read once, from this assembly and from the assembly that defines
 * System.String. They are formatted into the strong-name entries, so those entries match the
 * builds that are loaded. Callers reach the shared table through Instance, which creates it on
 * first use.
 */
using System.Collections.Generic;
using System.Reflection;

namespace VALNEVIK.Huxley.ServiceModel.Compression
{
    public class AttributeTwoWayMap : StringTwoWayMap
    {
        /// <summary>
        /// Cached table returned by Instance; null until the first read.
        /// </summary>
        private static AttributeTwoWayMap _instance;

        /// <summary>
        /// Lowercase hex token of this assembly, used in every Huxley strong name below; it is an
        /// empty string when the assembly has no token.
        /// </summary>
        public static string publicKeyToken = PublicKeyTokenFinder.GetAssemblyPublicKeyToken();
        public static string version = VersionFinder.GetAssemblyVersion();
        /// <summary>
        /// Version and token of the assembly that defines string, used only for the mscorlib and
        /// System.Core entries.
        /// </summary>
        public static string dotNetVersion = VersionFinder.GetAssemblyVersion(typeof(string).Assembly);
        public static string dotNetPublicKeyToken = PublicKeyTokenFinder.GetAssemblyPublicKeyToken(typeof(string).Assembly);

        /// <summary>
        /// The static fields above are initialized before any constructor runs, so
        /// PopulateDictionary always sees the version and token values.
        /// </summary>
        public AttributeTwoWayMap() : base(PopulateDictionary())
        {
        }

        private static Dictionary<string, string> PopulateDictionary()
        {
            return new Dictionary<string, string>
                       {
                           {"{{MG}}", "http://schemas.datacontract.org/2004/07/VALNEVIK.Huxley.Utilities.General"},
                           {"{{MC}}", "http://schemas.datacontract.org/2004/07/VALNEVIK.Huxley.BusinessLayer.Core"},
                           {"{{ME}}", "http://schemas.datacontract.org/2004/07/VALNEVIK.Huxley.BusinessLayer.Entities"},
                           {"{{AS}}", "http://schemas.datacontract.org/2004/07/VALNEVIK.Huxley.ApplicationServices"},
                           {"{{B}}", string.Format("mscorlib, Version={0}, Culture=neutral, PublicKeyToken={1}", dotNetVersion, dotNetPublicKeyToken)},
                           {"{{D}}", "VALNEVIK.Huxley.BusinessLayer.Entities"},
                           {"{{E}}", string.Format("Huxley.BusinessLayer, Version={0}, Culture=neutral, PublicKeyToken={1}", version, publicKeyToken)},
                           {"{{F}}", string.Format("Huxley.Utilities, Version={0}, Culture=neutral, PublicKeyToken={1}", version, publicKeyToken)},
                           {"{{L}}", string.Format("System.Collections.Generic.List`1[[VALNEVIK.Huxley.Presentation.API.PresentationEntities.ILookupKey, Huxley.Presentation.API, Version={0}, Culture=neutral, PublicKeyToken={1}]]", version, publicKeyToken)},
                           {"{{PE}}", "VALNEVIK.Huxley.Services.Presentation.PresentationEntities"},
                           {"{{PF}}", "VALNEVIK.Huxley.Services.Presentation.API.PresentationEntities"},
                           {"{{P}}", string.Format("Huxley.Services.Presentation, Version={0}, Culture=neutral, PublicKeyToken={1}", version, publicKeyToken)},
                           {"{{RP}}", string.Format("System.Collections.Generic.List`1[[VALNEVIK.Huxley.API.Core.Validation.RuleParameter, Huxley.IAPI, Version={0}, Culture=neutral, PublicKeyToken={1}]]", version, publicKeyToken)},
                           {"{{RD}}", "VALNEVIK.Huxley.ValidationFramework.BusinessRuleDescriptor"},
                           {"{{R2}}", string.Format("Huxley.ValidationFramework, Version={0}, Culture=neutral, PublicKeyToken={1}", version, publicKeyToken)},
                           {"{{ST}}", string.Format("VALNEVIK.Huxley.API.Enums.SetType, Huxley.IAPI, Version={0}, Culture=neutral, PublicKeyToken={1}", version, publicKeyToken)},
                           {"{{G}}", string.Format("VALNEVIK.Huxley.API.Core.IBusinessObject, Huxley.IAPI, Version={0}, Culture=neutral, PublicKeyToken={1}", version, publicKeyToken)},
                           {"{{SC}}", string.Format("System.Core, Version={0}, Culture=neutral, PublicKeyToken={1}", dotNetVersion, dotNetPublicKeyToken)},
                           {"{{P1}}", string.Format("Huxley.Presentation.API, Version={0}, Culture=neutral, PublicKeyToken={1}", version, publicKeyToken)},
                       };
        }

        /// <summary>
        /// Builds a new, separate table on every call; Instance keeps only the first one it
        /// creates.
        /// </summary>
        public static AttributeTwoWayMap CreateTwoWayMap()
        {
            return new AttributeTwoWayMap();
        }

        public static AttributeTwoWayMap Instance
        {
            get
            {
                // The table is built on the first read and reused by every later read.
                if (_instance == null)
                {
                    _instance = CreateTwoWayMap();
                }

                return _instance;
            }
        }

    }
}
