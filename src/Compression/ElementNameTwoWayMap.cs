/*
 * Supplies a small token table for XML element names, which is handed to the StringTwoWayMap base.
 * _F_ and _B_ pair with the XML-escaped forms of '>k__BackingField' and '<', the characters around
 * an auto-property backing field name. Instance creates one shared table on first read.
 */
using System.Collections.Generic;

namespace VALNEVIK.Huxley.ServiceModel.Compression
{
    public class ElementNameTwoWayMap : StringTwoWayMap
    {
        private static ElementNameTwoWayMap _instance;

        public ElementNameTwoWayMap() : base(PopulateElementNamesDictionary())
        {

        }

        private static Dictionary<string, string> PopulateElementNamesDictionary()
        {
            return new Dictionary<string, string>
                       {
                           {"_F_", "_x003E_k__BackingField"},
                           {"_B_", "_x003C_"},
                       };
        }

        public static ElementNameTwoWayMap CreateTwoWayMap()
        {
            return new ElementNameTwoWayMap();
        }

        public static ElementNameTwoWayMap Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = CreateTwoWayMap();
                }

                return _instance;
            }
        }
    }
}
