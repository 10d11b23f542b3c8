/*
 * Wraps an XmlDictionaryWriter and forwards each overridden member straight to it, so output
 * matches writing to the inner writer directly until a subclass overrides something. Members not
 * overridden here, such as the WriteValue overloads, run the base XmlWriter and
 * XmlDictionaryWriter code, which ends in these forwarded calls.
 */
using System;
using System.Xml;

namespace VALNEVIK.Huxley.ServiceModel.Serialization
{
    /// <summary>
    /// Hands every call to the writer it wraps.
    /// </summary>
    public class PassThroughXmlDictionaryWriter : XmlDictionaryWriter
    {
        /// <summary>
        /// All writer state lives in the inner writer: open elements, namespace scope and write
        /// state. The wrapper and the inner writer therefore share one output.
        /// </summary>
        private readonly XmlDictionaryWriter _inner;

        public PassThroughXmlDictionaryWriter(XmlDictionaryWriter inner)
        {
            // A null inner writer fails here, at construction, not on the first write.
            _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        }

        /// <summary>
        /// WriteState is forwarded, so base-class code that checks it sees the inner writer's real
        /// state.
        /// </summary>
        public override WriteState WriteState => _inner.WriteState;

        public override void Flush() => _inner.Flush();

        /// <summary>
        /// Prefixes in scope are tracked by the inner writer. A namespace bound to no prefix gives
        /// null.
        /// </summary>
        public override string LookupPrefix(string ns) => _inner.LookupPrefix(ns);

        /// <summary>
        /// Range checks on buffer, index and count are left to the inner writer.
        /// </summary>
        public override void WriteBase64(byte[] buffer, int index, int count) => _inner.WriteBase64(buffer, index, count);

        public override void WriteCData(string text) => _inner.WriteCData(text);

        public override void WriteCharEntity(char ch) => _inner.WriteCharEntity(ch);

        public override void WriteChars(char[] buffer, int index, int count) => _inner.WriteChars(buffer, index, count);

        public override void WriteComment(string text) => _inner.WriteComment(text);

        public override void WriteDocType(string name, string pubid, string sysid, string subset) => _inner.WriteDocType(name, pubid, sysid, subset);

        public override void WriteEndAttribute() => _inner.WriteEndAttribute();

        public override void WriteEndDocument() => _inner.WriteEndDocument();

        public override void WriteEndElement() => _inner.WriteEndElement();

        public override void WriteEntityRef(string name) => _inner.WriteEntityRef(name);

        public override void WriteFullEndElement() => _inner.WriteFullEndElement();

        public override void WriteProcessingInstruction(string name, string text) => _inner.WriteProcessingInstruction(name, text);

        public override void WriteRaw(char[] buffer, int index, int count) => _inner.WriteRaw(buffer, index, count);

        public override void WriteRaw(string data) => _inner.WriteRaw(data);

        public override void WriteStartAttribute(string prefix, string localName, string ns) => _inner.WriteStartAttribute(prefix, localName, ns);

        public override void WriteStartDocument() => _inner.WriteStartDocument();

        public override void WriteStartDocument(bool standalone) => _inner.WriteStartDocument(standalone);

        /// <summary>
        /// A null prefix leaves the choice of prefix for the namespace to the inner writer.
        /// </summary>
        public override void WriteStartElement(string prefix, string localName, string ns) => _inner.WriteStartElement(prefix, localName, ns);

        public override void WriteString(string text) => _inner.WriteString(text);

        /// <summary>
        /// The arguments keep XmlWriter's order, low surrogate first and high surrogate second.
        /// </summary>
        public override void WriteSurrogateCharEntity(char lowChar, char highChar) => _inner.WriteSurrogateCharEntity(lowChar, highChar);

        public override void WriteWhitespace(string ws) => _inner.WriteWhitespace(ws);

        /// <summary>
        /// The dictionary-string overloads are forwarded so an inner writer that supports
        /// dictionaries can use them. Otherwise the base class writes each string's Value.
        /// </summary>
        public override void WriteStartElement(string prefix, XmlDictionaryString localName, XmlDictionaryString namespaceUri) => _inner.WriteStartElement(prefix, localName, namespaceUri);

        public override void WriteStartAttribute(string prefix, XmlDictionaryString localName, XmlDictionaryString namespaceUri) => _inner.WriteStartAttribute(prefix, localName, namespaceUri);

        public override void WriteString(XmlDictionaryString value) => _inner.WriteString(value);

        /// <summary>
        /// Namespace declarations go to the inner writer, which also records them for later
        /// LookupPrefix calls.
        /// </summary>
        public override void WriteXmlnsAttribute(string prefix, string namespaceUri) => _inner.WriteXmlnsAttribute(prefix, namespaceUri);
    }
}
