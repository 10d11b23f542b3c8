/*
 * Copies an XML node stream from a dictionary reader to a text writer, passing each element's
 * local name and each attribute's value through transform functions supplied by the caller.
 * Copying starts at the reader's current node and stops at the first end tag named s:Body, which
 * is not written. Only elements, end elements, text and whitespace are copied; other node kinds
 * are dropped.
 */
using System;
using System.Linq;
using System.Xml;

namespace VALNEVIK.Huxley.ServiceModel.Compression
{
    public class XmlTransformer
    {
        public static void TransformXmlFromDictionaryReader(XmlDictionaryReader xr,
            XmlTextWriter xwriter,
            Func<string, string> elementNameTransformMethod,
            Func<string, string> attributeTransformMethod, bool ignoreShortElements = true)
        {
            var startAt = 0;
            // The threshold is the length of the shortest key in AttributeTwoWayMap's reverse
            // list. When ignoreShortElements is false it stays 0, and every attribute value is
            // transformed.
            if (ignoreShortElements)
            {
                // This is used to ignore small elements in xml documents and not bother to compress them.
                var attributeMap = new AttributeTwoWayMap();
                var shortestEntry = attributeMap.GetReverseList().OrderBy(s => s.Key.Length).First();
                startAt = shortestEntry.Key.Length;
            }

            var end = false;
            do
            {
                switch (xr.NodeType)
                {
                    case XmlNodeType.Element:
                        xwriter.WriteStartElement(xr.Prefix, elementNameTransformMethod(xr.LocalName), xr.NamespaceURI);
                        // transform the attributes
                        if (xr.AttributeCount != 0)
                        {
                            while (xr.MoveToNextAttribute())
                            {
                                // With a threshold of 4, abc is copied unchanged and abcd goes
                                // through attributeTransformMethod. Attribute names and prefixes
                                // are never transformed.
                                if (xr.Value.Length < startAt)
                                {
                                    xwriter.WriteAttributeString(xr.Prefix, xr.LocalName, xr.NamespaceURI, xr.Value);
                                }
                                else
                                {
                                    xwriter.WriteAttributeString(xr.Prefix, xr.LocalName, xr.NamespaceURI,
                                        attributeTransformMethod(xr.Value));
                                }
                            }
                        }
                        // After the attribute loop the reader stands on the last attribute.
                        xr.MoveToElement();
                        // An empty element such as <a/> produces no EndElement node, so it is
                        // closed here. Other elements are closed when their EndElement arrives.
                        if (xr.IsEmptyElement)
                        {
                            xwriter.WriteEndElement();
                        }
                        break;
                    case XmlNodeType.EndElement:
                        // The qualified name is compared, so a Body end tag with another prefix is
                        // copied like any other.
                        if (xr.Name == "s:Body")
                        {
                            end = true;
                        }
                        else
                        {
                            xwriter.WriteFullEndElement();
                        }
                        break;
                    case XmlNodeType.Text:
                        xwriter.WriteValue(xr.Value);
                        break;
                    case XmlNodeType.Whitespace:
                    case XmlNodeType.SignificantWhitespace:
                        xwriter.WriteWhitespace(xr.Value);
                        break;
                }
            } while (!end && xr.Read());
            xwriter.Flush();
            // Closing an XmlTextWriter also closes its underlying stream or writer.
            xwriter.Close();
        }
    }
}
