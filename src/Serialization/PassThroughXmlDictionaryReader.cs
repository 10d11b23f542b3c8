/*
 * Wraps an XmlDictionaryReader and forwards each overridden member straight to it, so the wrapper
 * reads exactly what the inner reader does until a subclass overrides something. Members not
 * overridden here run the base XmlReader and XmlDictionaryReader code, which is built on these
 * forwarded primitives and so still reaches the inner reader.
 */
using System;
using System.Xml;

namespace VALNEVIK.Huxley.ServiceModel.Serialization
{
    /// <summary>
    /// Hands every call to the reader it wraps.
    /// </summary>
    public class PassThroughXmlDictionaryReader : XmlDictionaryReader
    {
        /// <summary>
        /// All reader state lives in the inner reader: position, current node and attribute cursor.
        /// Reading through the wrapper and through the inner reader directly therefore moves the
        /// same cursor.
        /// </summary>
        private readonly XmlDictionaryReader _inner;

        public PassThroughXmlDictionaryReader(XmlDictionaryReader inner)
        {
            // A null inner reader fails here, at construction, not on the first read.
            _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        }

        public override int AttributeCount => _inner.AttributeCount;

        public override string BaseURI => _inner.BaseURI;

        public override int Depth => _inner.Depth;

        public override bool EOF => _inner.EOF;

        public override bool HasValue => _inner.HasValue;

        public override bool IsEmptyElement => _inner.IsEmptyElement;

        public override string LocalName => _inner.LocalName;

        public override string NamespaceURI => _inner.NamespaceURI;

        public override XmlNameTable NameTable => _inner.NameTable;

        public override XmlNodeType NodeType => _inner.NodeType;

        public override string Prefix => _inner.Prefix;

        public override ReadState ReadState => _inner.ReadState;

        public override string Value => _inner.Value;

        public override XmlDictionaryReaderQuotas Quotas => _inner.Quotas;

        public override string GetAttribute(int i) => _inner.GetAttribute(i);

        public override string GetAttribute(string name) => _inner.GetAttribute(name);

        public override string GetAttribute(string name, string namespaceURI) => _inner.GetAttribute(name, namespaceURI);

        public override string LookupNamespace(string prefix) => _inner.LookupNamespace(prefix);

        public override bool MoveToAttribute(string name) => _inner.MoveToAttribute(name);

        public override bool MoveToAttribute(string name, string ns) => _inner.MoveToAttribute(name, ns);

        /// <summary>
        /// This returns nothing, so an index outside 0 to AttributeCount - 1 can only be reported
        /// by the inner reader throwing.
        /// </summary>
        public override void MoveToAttribute(int i) => _inner.MoveToAttribute(i);

        public override bool MoveToElement() => _inner.MoveToElement();

        public override bool MoveToFirstAttribute() => _inner.MoveToFirstAttribute();

        public override bool MoveToNextAttribute() => _inner.MoveToNextAttribute();

        /// <summary>
        /// This advances the inner reader and returns false once it has no more nodes.
        /// </summary>
        public override bool Read() => _inner.Read();

        public override bool ReadAttributeValue() => _inner.ReadAttributeValue();

        public override void ResolveEntity() => _inner.ResolveEntity();

        public override string ReadContentAsString() => _inner.ReadContentAsString();

        public override byte[] ReadContentAsBase64() => _inner.ReadContentAsBase64();

        public override bool CanReadValueChunk => _inner.CanReadValueChunk;

        /// <summary>
        /// CanReadValueChunk is forwarded with this method, so callers that check it first only
        /// call ReadValueChunk when the inner reader supports it.
        /// </summary>
        public override int ReadValueChunk(char[] buffer, int index, int count) => _inner.ReadValueChunk(buffer, index, count);

        /// <summary>
        /// The dictionary-string overloads are forwarded so the inner reader's own comparison is
        /// used. Otherwise the base class compares plain strings.
        /// </summary>
        public override bool IsStartElement(XmlDictionaryString localName, XmlDictionaryString namespaceUri) => _inner.IsStartElement(localName, namespaceUri);

        public override bool IsLocalName(XmlDictionaryString localName) => _inner.IsLocalName(localName);

        public override bool IsNamespaceUri(XmlDictionaryString namespaceUri) => _inner.IsNamespaceUri(namespaceUri);
    }
}
