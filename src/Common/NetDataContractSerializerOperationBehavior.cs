/*
 * Replaces the serializer WCF builds for an operation's message parts with
 * HuxleyNetDataContractSerializer. Both CreateSerializer overloads build it from the part's name
 * and namespace plus this behavior's MaxItemsInObjectGraph and IgnoreExtensionDataObject settings.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel.Description;
using System.Xml;
using VALNEVIK.Huxley.ServiceModel.Serialization;

namespace VALNEVIK.Huxley.ServiceModel.Common
{
    /// <summary>
    /// Serializes an operation's messages with HuxleyNetDataContractSerializer, which carries the
    /// .NET types on the wire.
    /// </summary>
    public class NetDataContractSerializerOperationBehavior : DataContractSerializerOperationBehavior
    {
        public NetDataContractSerializerOperationBehavior(OperationDescription operation)
            : base(operation)
        {
        }

        /// <summary>
        /// The type and knownTypes arguments are not passed on. The serializer works from what the
        /// wire carries, not from a declared known-types list.
        /// </summary>
        public override XmlObjectSerializer CreateSerializer(Type type, string name, string ns, IList<Type> knownTypes)
        {
            return new HuxleyNetDataContractSerializer(name, ns, MaxItemsInObjectGraph, IgnoreExtensionDataObject);
        }

        public override XmlObjectSerializer CreateSerializer(Type type, XmlDictionaryString name, XmlDictionaryString ns, IList<Type> knownTypes)
        {
            return new HuxleyNetDataContractSerializer(name, ns, MaxItemsInObjectGraph, IgnoreExtensionDataObject);
        }
    }
}
