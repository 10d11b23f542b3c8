/*
 * Wraps a NetDataContractSerializer so that each read and write goes through pass-through XML
 * reader and writer wrappers. Any exception thrown there is logged, raised on the Error event and
 * then rethrown unchanged. Every constructor gives the inner serializer the same surrogate
 * selector and full assembly naming, so XML from one instance names types the same way as XML from
 * another. Serialize and Deserialize are stream shortcuts over the base class's WriteObject and
 * ReadObject, which reach the overrides here.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters;
using System.Xml;
using VALNEVIK.Huxley.VersionIndependent.Utilities.Logging;

namespace VALNEVIK.Huxley.ServiceModel.Serialization
{
    public sealed class HuxleyNetDataContractSerializer : XmlObjectSerializer
    {
        private readonly XmlObjectSerializer _internal;
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Full style names each type in the XML by its complete assembly name, version included.
        /// </summary>
        private const FormatterAssemblyStyle AssemblyStyle = FormatterAssemblyStyle.Full;

        /// <summary>
        /// Raised for each failed read or write after the failure has been logged and before the
        /// exception is rethrown to the caller.
        /// </summary>
        public event EventHandler<ExceptionEventArgs> Error;

        public HuxleyNetDataContractSerializer()
        {
            _internal = new NetDataContractSerializer
            {
                SurrogateSelector = CreateSurrogateSelector(),
                AssemblyFormat = AssemblyStyle
            };
        }

        public HuxleyNetDataContractSerializer(StreamingContext context)
        {
            _internal = new NetDataContractSerializer(context)
            {
                SurrogateSelector = CreateSurrogateSelector(),
                AssemblyFormat = AssemblyStyle
            };
        }

        /// <summary>
        /// maxItemsInObjectGraph caps how many objects one call may serialize or deserialize; going
        /// over it fails inside the inner serializer and is logged and rethrown like any other
        /// error.
        /// </summary>
        public HuxleyNetDataContractSerializer(string name, string ns, int maxItemsInObjectGraph, bool ignoreExtensionDataObject)
        {
            _internal = new NetDataContractSerializer(name, ns, new StreamingContext(StreamingContextStates.All), maxItemsInObjectGraph,
                ignoreExtensionDataObject, AssemblyStyle, CreateSurrogateSelector());
        }

        public HuxleyNetDataContractSerializer(XmlDictionaryString name, XmlDictionaryString ns, int maxItemsInObjectGraph, bool ignoreExtensionDataObject)
        {
            _internal = new NetDataContractSerializer(name, ns, new StreamingContext(StreamingContextStates.All), maxItemsInObjectGraph,
                ignoreExtensionDataObject, AssemblyStyle, CreateSurrogateSelector());
        }

        public override void WriteStartObject(XmlDictionaryWriter writer, object graph)
        {
            InvokeVoidWithTryCatch(() => _internal.WriteStartObject(WrapDictionaryWriter(writer), graph));
        }

        public override void WriteObjectContent(XmlDictionaryWriter writer, object graph)
        {
            InvokeVoidWithTryCatch(() => _internal.WriteObjectContent(WrapDictionaryWriter(writer), graph));
        }

        public override void WriteEndObject(XmlDictionaryWriter writer)
        {
            InvokeVoidWithTryCatch(() => _internal.WriteEndObject(WrapDictionaryWriter(writer)));
        }

        /// <summary>
        /// A fresh wrapper is made for each call, so nothing is shared between the start, content
        /// and end steps.
        /// </summary>
        private XmlDictionaryWriter WrapDictionaryWriter(XmlDictionaryWriter writer)
        {
            return new PassThroughXmlDictionaryWriter(writer);
        }
        private static XmlDictionaryReader WrapDictionaryReader(XmlDictionaryReader reader)
        {
            return new PassThroughXmlDictionaryReader(reader);
        }

        public override object ReadObject(XmlDictionaryReader reader, bool verifyObjectName)
        {
            return InvokeWithTryCatch(() => _internal.ReadObject(WrapDictionaryReader(reader), verifyObjectName));
        }

        public override bool IsStartObject(XmlDictionaryReader reader)
        {
            return InvokeWithTryCatch(() => _internal.IsStartObject(WrapDictionaryReader(reader)));
        }

        private TResult InvokeWithTryCatch<TResult>(Func<TResult> func)
        {
            try
            {
                return func.Invoke();
            }
            catch (Exception e)
            {
                LogException(e);
                // The bare throw keeps the original stack trace, so callers see the inner
                // serializer's own exception rather than a new one.
                throw;
            }
        }

        private void InvokeVoidWithTryCatch(Action action)
        {
            try
            {
                action.Invoke();
            }
            catch (Exception e)
            {
                LogException(e);
                throw;
            }
        }

        private void LogException(Exception exception)
        {
            Logger.ErrorException("Serialization error.", exception);

            // Handlers are notified only after the log entry is written, and the caller's catch
            // block rethrows once they return.
            OnError(new ExceptionEventArgs(exception));
        }

        private void OnError(ExceptionEventArgs e)
        {
            // Copying the delegate to a local first means a handler removed on another thread
            // between the check and the call can't leave a null to invoke.
            var handler = Error;
            if (handler != null) handler(this, e);
        }

        private static ISurrogateSelector CreateSurrogateSelector()
        {
            return new SerializationSurrogateSelector();
        }

        /// <summary>
        /// ReadObject(Stream) on the base class builds a reader and ends in the ReadObject override
        /// above, so errors here are logged there too.
        /// </summary>
        public object Deserialize(Stream stream)
        {
            return this.ReadObject(stream);
        }

        public void Serialize(Stream stream, object graph)
        {
            this.WriteObject(stream, graph);
        }
    }
}
