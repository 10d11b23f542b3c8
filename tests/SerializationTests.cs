/*
 * Covers the custom serializers and the XML name shortening they rely on. Object graphs go through
 * the net data contract serializer in a memory stream and back, keeping shared references and the
 * state of LINQ to SQL entity sets and refs. The entity surrogates refuse objects of other types,
 * and bad input both raises the Error event and throws. JSON round trips keep type names and fill
 * instances for bare interfaces. The two-way name maps and the XML transformer are checked in both
 * directions, and the public key token finder is checked against a framework assembly.
 */
using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using VALNEVIK.Huxley.API;
using VALNEVIK.Huxley.ServiceModel.Compression;
using VALNEVIK.Huxley.ServiceModel.Serialization;
using Xunit;

namespace VALNEVIK.Huxley.ServiceModel.Tests
{
    /// <summary>
    /// Invoice and Customer point at each other, which gives graphs with shared and circular
    /// references.
    /// </summary>
    [Serializable]
    public class Invoice
    {
        public int Number;
        public Customer Customer;
    }

    [Serializable]
    public class Customer
    {
        public string Name;
        /// <summary>
        /// Every customer starts with an empty set. LastInvoice is assigned in a test while
        /// UnloadedInvoice keeps its default, which gives one loaded ref and one unloaded ref.
        /// </summary>
        public EntitySet<Invoice> Invoices = new EntitySet<Invoice>();
        public EntityRef<Invoice> LastInvoice;
        public EntityRef<Invoice> UnloadedInvoice;
    }

    /// <summary>
    /// Only an interface is declared, with no class behind it, and the JSON serializer is expected
    /// to produce an instance for it.
    /// </summary>
    [DynamicGenerated]
    public interface ICustomerView
    {
        string Name { get; set; }
        int Age { get; set; }
    }

    public class SerializationTests
    {
        private static T RoundTrip<T>(T graph)
        {
            // One serializer instance writes and reads. The stream must be rewound to the start
            // before reading, or Deserialize would begin at the end.
            var serializer = new HuxleyNetDataContractSerializer();
            var stream = new MemoryStream();
            serializer.Serialize(stream, graph);
            stream.Position = 0;
            return (T)serializer.Deserialize(stream);
        }

        private static bool Flag(EntitySet<Invoice> set, string name)
        {
            // Reads a private bool field of EntitySet by name through reflection. The cast fails
            // if the field is missing and GetValue returns nothing.
            return (bool)typeof(EntitySet<Invoice>).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(set);
        }

        [Fact]
        public void ObjectGraphRoundTripsWithItsReferences()
        {
            var customer = new Customer { Name = "Ann" };
            var invoice = new Invoice { Number = 7, Customer = customer };

            // The list holds the same invoice twice, so keeping references means one object comes
            // back in both slots.
            var read = RoundTrip(new List<Invoice> { invoice, invoice });

            Assert.Same(read[0], read[1]);
            Assert.Equal("Ann", read[0].Customer.Name);
        }

        [Fact]
        public void EntitySetAndEntityRefKeepLoadedValuesAndFlags()
        {
            var customer = new Customer { Name = "Ann" };
            customer.Invoices.Add(new Invoice { Number = 1 });
            customer.Invoices.Add(new Invoice { Number = 2 });
            customer.LastInvoice = new EntityRef<Invoice>(new Invoice { Number = 2 });
            // The flags are read before the round trip, so the copy is compared with whatever the
            // original had.
            var flags = new[] { Flag(customer.Invoices, "isLoaded"), Flag(customer.Invoices, "isModified") };

            var read = RoundTrip(customer);

            // Both invoices come back in their original order.
            Assert.Equal(new[] { 1, 2 }, read.Invoices.Select(i => i.Number));
            Assert.Equal(flags, new[] { Flag(read.Invoices, "isLoaded"), Flag(read.Invoices, "isModified") });
            Assert.Equal(2, read.LastInvoice.Entity.Number);
            // A default EntityRef has no assigned value, and the copy keeps it that way.
            Assert.False(read.UnloadedInvoice.HasLoadedOrAssignedValue);
        }

        [Fact]
        public void SurrogatesRefuseOtherTypes()
        {
            // Both surrogates are expected to reject an Invoice with ArgumentException, since it
            // is neither an EntitySet nor an EntityRef.
            var info = new SerializationInfo(typeof(Invoice), new FormatterConverter());

            Assert.Throws<ArgumentException>(() => new EntitySetSerializationSurrogate().GetObjectData(new Invoice(), info, default(StreamingContext)));
            Assert.Throws<ArgumentException>(() => new EntityRefSerializationSurrogate().SetObjectData(new Invoice(), info, default(StreamingContext), null));
        }

        [Fact]
        public void BadInputRaisesTheErrorEventAndThrows()
        {
            var serializer = new HuxleyNetDataContractSerializer();
            var errors = new List<Exception>();
            serializer.Error += (sender, e) => errors.Add(e.Exception);

            // The input is cut off inside a tag, so reading fails. The single exception the
            // handler recorded must be the same object that was thrown.
            var thrown = Record.Exception(() => serializer.Deserialize(new MemoryStream(Encoding.UTF8.GetBytes("<Invoice xmlns=\"urn:nothing\"><"))));

            Assert.NotNull(thrown);
            Assert.Same(thrown, errors.Single());
        }

        [Fact]
        public void JsonRoundTripsWithTypeNamesAndFillsDynamicInstances()
        {
            var serializer = new JsonSerializer();

            // Deserialising as object can only give back an Invoice if the JSON carries its type
            // name, and the cast checks this.
            var invoice = (Invoice)serializer.Deserialize<object>(serializer.Serialize(new Invoice { Number = 9 }));
            var view = serializer.Deserialize<ICustomerView>("{\"Name\":\"Ann\",\"Age\":42}");

            var json = serializer.Serialize(view);
            var again = serializer.Deserialize<ICustomerView>(json);

            Assert.Equal(9, invoice.Number);
            // In the output, the $type marker comes first, then the interface's properties in
            // declaration order.
            Assert.Equal(new[] { "$type", "Name", "Age" }, Newtonsoft.Json.Linq.JObject.Parse(json).Properties().Select(p => p.Name));
            Assert.Equal(new object[] { "Ann", 42 }, new object[] { again.Name, again.Age });
        }

        [Fact]
        public void NameMapsShortenAndExpandBack()
        {
            // As the assertions show, the element map turns _x003C_ into _B_ and
            // _x003E_k__BackingField into _F_. The attribute map turns this whole namespace URI
            // into a short token.
            var elementName = "_x003C_Name_x003E_k__BackingField";
            var attribute = "http://schemas.datacontract.org/2004/07/VALNEVIK.Huxley.BusinessLayer.Core";

            Assert.Equal("_B_Name_F_", ElementNameTwoWayMap.Instance.ConvertReverseString(elementName));
            Assert.Equal(elementName, ElementNameTwoWayMap.Instance.ConvertForwardString("_B_Name_F_"));
            Assert.Equal("{{MC}}", AttributeTwoWayMap.Instance.ConvertReverseString(attribute));
            Assert.Equal(attribute, AttributeTwoWayMap.Instance.ConvertForwardString("{{MC}}"));
        }

        [Fact]
        public void XmlTransformerShortensNamesAndValuesAndLeavesShortValuesAlone()
        {
            // Shortening replaces the element name and the t attribute's value, which becomes the
            // token already in u. The short text content Ann is left alone because
            // ignoreShortElements is true.
            const string body = "<s:Body xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><_x003C_Name_x003E_k__BackingField t=\"VALNEVIK.Huxley.BusinessLayer.Entities\" u=\"{{D}}\">Ann</_x003C_Name_x003E_k__BackingField></s:Body>";

            var shortened = Transform(body, ElementNameTwoWayMap.Instance.ConvertReverseString, AttributeTwoWayMap.Instance.ConvertReverseString, true);
            // Expanding with the forward functions restores the element name and both attribute
            // values, including the token that was in the input from the start.
            var expanded = Transform(shortened, ElementNameTwoWayMap.Instance.ConvertForwardString, AttributeTwoWayMap.Instance.ConvertForwardString, false);

            Assert.Contains("<_B_Name_F_ t=\"{{D}}\" u=\"{{D}}\">Ann</_B_Name_F_>", shortened);
            Assert.Contains("t=\"VALNEVIK.Huxley.BusinessLayer.Entities\" u=\"VALNEVIK.Huxley.BusinessLayer.Entities\"", expanded);
            Assert.Contains("<_x003C_Name_x003E_k__BackingField ", expanded);
        }

        [Fact]
        public void XmlTransformerClosesAnEmptyElementWhereItStands()
        {
            var xml = "<a xmlns:i=\"http://www.w3.org/2001/XMLSchema-instance\"><b i:nil=\"true\"/><c>x</c></a>";

            // The self-closing element is written back as self-closing at its own position. The
            // identity functions leave names and values unchanged.
            Assert.EndsWith("<b i:nil=\"true\" /><c>x</c></a>", Transform(xml, n => n, v => v, false));
        }

        [Fact]
        public void PublicKeyTokenHasTwoHexDigitsAByte()
        {
            // The token is sixteen lower-case hex characters, two for each of its eight bytes.
            Assert.Equal("b03f5f7f11d50a3a", PublicKeyTokenFinder.GetAssemblyPublicKeyToken(typeof(System.Configuration.ConfigurationManager).Assembly));
        }

        private static string Transform(string xml, Func<string, string> names, Func<string, string> values, bool ignoreShortElements)
        {
            // MoveToContent puts the reader on the root element before the transformer starts. The
            // XmlTextWriter writes into the string writer that is returned.
            var reader = XmlDictionaryReader.CreateDictionaryReader(XmlReader.Create(new StringReader(xml)));
            reader.MoveToContent();
            var output = new StringWriter();
            XmlTransformer.TransformXmlFromDictionaryReader(reader, new XmlTextWriter(output), names, values, ignoreShortElements);
            return output.ToString();
        }
    }
}
