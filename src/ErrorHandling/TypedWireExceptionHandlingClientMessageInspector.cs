/*
 * Carries service exceptions across WCF as typed fault details and turns them back into exceptions
 * on the client. On the service, TypedWireDataContractErrorHandler writes a
 * HuxleyValidationException as a TypedWireValidationFaultDetail and any other exception as an
 * ExceptionDetail holding only its message. On the client,
 * TypedWireExceptionHandlingClientMessageInspector finds the first element inside the fault's
 * detail node and tries three decoders in turn: the validation contract, then ExceptionDetail,
 * then HuxleyNetDataContractSerializer. It throws the first exception produced.
 * TypedWireValidationFaultMapper converts validation results to and from DTOs, reducing business
 * objects to type names and parameters to invariant strings. BeforeSendRequest captures a call
 * trace id that AfterReceiveReply stores in the thrown exception's Data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.Xml;
using VALNEVIK.Huxley.API;
using VALNEVIK.Huxley.API.Core.Validation;
using VALNEVIK.Huxley.ServiceModel.Serialization;
using VALNEVIK.Huxley.Utilities;

namespace VALNEVIK.Huxley.ServiceModel.ErrorHandling
{
    public sealed class TypedWireExceptionHandlingClientMessageInspector : IClientMessageInspector
    {
        /// <summary>
        /// Non-fault replies pass through untouched. For a fault that a decoder understands, the
        /// caller receives the server's exception instead of the fault reply. A detail that no
        /// decoder understands leaves the fault reply in place.
        /// </summary>
        public void AfterReceiveReply(ref Message reply, object correlationState)
        {
            if (reply == null || !reply.IsFault)
            {
                return;
            }

            // A message body can be read only once, so the reply is buffered. One copy is consumed
            // by ReadFaultDetail, and a fresh copy replaces reply for anything that runs later.
            MessageBuffer buffer = reply.CreateBufferedCopy(int.MaxValue);
            Message normalizedView = buffer.CreateMessage();
            reply = buffer.CreateMessage();
            Exception deserialisedObject = ReadFaultDetail(normalizedView);

            if (deserialisedObject != null)
            {
                AttachCallTraceId(deserialisedObject, correlationState);
                // Capture followed by Throw keeps the deserialized exception's own stack trace
                // instead of starting a new one here.
                ExceptionDispatchInfo.Capture(deserialisedObject).Throw();
            }
        }

        /// <summary>
        /// The header value must parse as a Guid. It is returned in the standard hyphenated form,
        /// and WCF hands it back as correlationState to AfterReceiveReply for the same call. Any
        /// other request yields null, so no id is attached.
        /// </summary>
        public object BeforeSendRequest(ref Message request, IClientChannel channel)
        {
            if (request.TryGetHttpHeader("x-myobarl-calltraceid", out string rawCallTraceId) &&
                Guid.TryParse(rawCallTraceId, out Guid callTraceId))
            {
                return callTraceId.ToString();
            }

            return null;
        }

        /// <summary>
        /// Writes the id under the key shared with ExceptionHandingClientMessageInspector, so
        /// callers read it the same way from either inspector. A missing, blank or non-Guid state
        /// leaves Data unchanged.
        /// </summary>
        private static void AttachCallTraceId(Exception exception, object correlationState)
        {
            string callTraceId = correlationState as string;
            if (exception == null || string.IsNullOrWhiteSpace(callTraceId))
            {
                return;
            }

            if (Guid.TryParse(callTraceId, out Guid parsedCallTraceId))
            {
                exception.Data[ExceptionHandingClientMessageInspector.ArlCallTraceIdExceptionDataKey] = parsedCallTraceId.ToString();
            }
        }

        /// <summary>
        /// Public so the same decoding can run on a fault message outside the inspector. Returns
        /// null when there is no detail node, when the detail is empty, or when no decoder accepts
        /// its content.
        /// </summary>
        public static Exception ReadFaultDetail(Message reply)
        {
            using (XmlDictionaryReader reader = reply.GetReaderAtBodyContents())
            {
                bool foundDetailNode = false;
                // The detail element is matched by local name only, ignoring case and namespace,
                // so both the lowercase detail of SOAP 1.1 and the capitalized Detail of SOAP 1.2
                // are found.
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element &&
                        reader.LocalName.Equals("detail", StringComparison.InvariantCultureIgnoreCase))
                    {
                        foundDetailNode = true;
                        break;
                    }
                }

                if (!foundDetailNode)
                {
                    return null;
                }

                // Skips whitespace and other non-element nodes to reach the first child element;
                // reaching the detail's end tag first means the detail is empty.
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        break;
                    }

                    if (reader.NodeType == XmlNodeType.EndElement)
                    {
                        return null;
                    }
                }

                // Reached when the reader runs out of input before finding a child element.
                if (reader.NodeType != XmlNodeType.Element)
                {
                    return null;
                }

                string detailElementName = reader.LocalName;
                // The child is copied out as a string so each decoder below parses it with its own
                // fresh reader, and a failed attempt leaves nothing for the next one to undo.
                string detailXml = reader.ReadOuterXml();
                if (string.IsNullOrEmpty(detailXml))
                {
                    return null;
                }

                // The validation contract is tried only when the root name matches exactly. Its
                // DataContract Name equals this constant, so that is the name the handler's
                // serializer writes.
                if (string.Equals(detailElementName, TypedWireValidationFaultDetail.FaultDetailElementName, StringComparison.Ordinal))
                {
                    Exception validationException = TryReadValidationFaultDetail(detailXml);
                    if (validationException != null)
                    {
                        return validationException;
                    }
                }

                // ExceptionDetail is tried before the NetDataContract reader because the handler
                // below writes ExceptionDetail for every non-validation exception.
                Exception exceptionDetailException = TryReadExceptionDetail(detailXml);
                if (exceptionDetailException != null)
                {
                    return exceptionDetailException;
                }

                return TryReadNetDataContractException(detailXml);
            }
        }

        /// <summary>
        /// Returns null instead of throwing when the XML does not fit the contract, so
        /// ReadFaultDetail falls through to the next decoder.
        /// </summary>
        private static Exception TryReadValidationFaultDetail(string detailXml)
        {
            try
            {
                DataContractSerializer serializer = new DataContractSerializer(typeof(TypedWireValidationFaultDetail));
                using (XmlReader detailReader = XmlReader.Create(new StringReader(detailXml)))
                {
                    TypedWireValidationFaultDetail detail = serializer.ReadObject(detailReader) as TypedWireValidationFaultDetail;
                    if (detail == null)
                    {
                        return null;
                    }

                    return TypedWireValidationFaultMapper.FromFaultDetail(detail);
                }
            }
            catch (SerializationException)
            {
                return null;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        private static Exception TryReadExceptionDetail(string detailXml)
        {
            try
            {
                DataContractSerializer serializer = new DataContractSerializer(typeof(ExceptionDetail));
                using (XmlReader detailReader = XmlReader.Create(new StringReader(detailXml)))
                {
                    // Only the message survives: the result is a plain Exception, and the server's
                    // exception type, stack and inner exceptions are not restored. A detail with
                    // an empty message counts as not decoded.
                    ExceptionDetail detail = serializer.ReadObject(detailReader) as ExceptionDetail;
                    if (detail == null || string.IsNullOrEmpty(detail.Message))
                    {
                        return null;
                    }

                    return new Exception(detail.Message);
                }
            }
            catch (SerializationException)
            {
                return null;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        /// <summary>
        /// Reads details that record .NET types in the XML. A TargetInvocationException wrapper
        /// that has an inner exception is unwrapped, so the caller sees the service's own
        /// exception; content that is not an exception gives null.
        /// </summary>
        private static Exception TryReadNetDataContractException(string detailXml)
        {
            try
            {
                using (XmlDictionaryReader reader = XmlDictionaryReader.CreateDictionaryReader(XmlReader.Create(new StringReader(detailXml))))
                {
                    HuxleyNetDataContractSerializer serializer = new HuxleyNetDataContractSerializer();
                    Exception exception = serializer.ReadObject(reader) as Exception;
                    TargetInvocationException invocationException = exception as TargetInvocationException;
                    if (invocationException != null && invocationException.InnerException != null)
                    {
                        return invocationException.InnerException;
                    }

                    return exception;
                }
            }
            catch (SerializationException)
            {
                return null;
            }
            catch (FileNotFoundException)
            {
                // A type whose assembly cannot be loaded on the client gives null, so the fault
                // reply is left as it is.
                return null;
            }
        }
    }

    /// <summary>
    /// Service-side counterpart that writes fault details in the shapes the inspector above reads.
    /// </summary>
    public sealed class TypedWireDataContractErrorHandler : IErrorHandler
    {
        /// <summary>
        /// Returns false only for FaultException and its subclasses, and true for every other
        /// error.
        /// </summary>
        public bool HandleError(Exception error)
        {
            return !(error is FaultException);
        }

        public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
        {
            // Only the exact FaultException type is rebuilt here from its own fault and action.
            // Subclasses such as FaultException<T> fall through to the next check and are left
            // unchanged.
            if (error != null && error.GetType() == typeof(FaultException))
            {
                // Mono's WCF sends a plain FaultException as an internal error; its fault is built here, as .NET does.
                FaultException faultException = (FaultException)error;
                fault = Message.CreateMessage(version, faultException.CreateMessageFault(), faultException.Action);
                return;
            }

            // Null errors and FaultException subclasses leave fault as it was passed in.
            if (error == null || error is FaultException)
            {
                return;
            }

            HuxleyValidationException validationException = error as HuxleyValidationException;
            if (validationException != null)
            {
                // The reason text comes from the exception code, and the fallback covers a null
                // Message.
                TypedWireValidationFaultDetail detail = TypedWireValidationFaultMapper.ToFaultDetail(validationException);
                MessageFault validationFault = MessageFault.CreateFault(new FaultCode("Sender"),
                    new FaultReason(detail.Message ?? "ValidationException"),
                    detail, new DataContractSerializer(typeof(TypedWireValidationFaultDetail)));
                fault = Message.CreateMessage(version, validationFault, null);
                return;
            }

            // Example: an ArgumentException with an empty message is sent with reason and detail
            // text "ArgumentException". Only a new Exception carrying that text goes into the
            // detail, so the original's stack trace and inner exceptions are not sent.
            string message = string.IsNullOrEmpty(error.Message) ? error.GetType().Name : error.Message;
            ExceptionDetail exceptionDetail = new ExceptionDetail(new Exception(message));
            MessageFault exceptionFault = MessageFault.CreateFault(new FaultCode("Sender"),
                new FaultReason(message),
                exceptionDetail, new DataContractSerializer(typeof(ExceptionDetail)));
            fault = Message.CreateMessage(version, exceptionFault, null);
        }
    }

    /// <summary>
    /// Namespace and Name fix the XML root the serializer writes. Name must stay equal to
    /// FaultDetailElementName, or ReadFaultDetail never tries the validation decoder.
    /// </summary>
    [DataContract(Namespace = "https://valnevik.com/services/typed-wire/2026", Name = "TypedWireValidationFaultDetail")]
    public sealed class TypedWireValidationFaultDetail
    {
        public const string FaultDetailElementName = "TypedWireValidationFaultDetail";

        /// <summary>
        /// Order values fix member sequence in the XML, and DataContractSerializer expects that
        /// sequence when reading.
        /// </summary>
        [DataMember(Order = 1)]
        public string Message { get; set; }

        [DataMember(Order = 2)]
        public TypedWireValidationResultDto[] Results { get; set; }
    }

    [DataContract(Namespace = "https://valnevik.com/services/typed-wire/2026", Name = "TypedWireValidationResult")]
    public sealed class TypedWireValidationResultDto
    {
        [DataMember(Order = 1)]
        public Severity Severity { get; set; }

        [DataMember(Order = 2)]
        public string PropertyName { get; set; }

        [DataMember(Order = 3)]
        public ValidationCodes Code { get; set; }

        /// <summary>
        /// Holds an assembly-qualified type name, not the object itself; the client rebuilds an
        /// uninitialized instance from it.
        /// </summary>
        [DataMember(Order = 4)]
        public string BusinessObjectTypeName { get; set; }

        /// <summary>
        /// Strings produced by ToSafeParameterString; an element is null where the original value's
        /// type was not supported.
        /// </summary>
        [DataMember(Order = 5)]
        public string[] Parameters { get; set; }
    }

    public static class TypedWireValidationFaultMapper
    {
        /// <summary>
        /// A null result list becomes an empty array, and null entries are dropped.
        /// </summary>
        public static TypedWireValidationFaultDetail ToFaultDetail(HuxleyValidationException exception)
        {
            if (exception == null)
            {
                throw new ArgumentNullException(nameof(exception));
            }

            TypedWireValidationResultDto[] results = exception.ValidationResults == null
                ? new TypedWireValidationResultDto[0]
                : exception.ValidationResults
                    .Where(result => result != null)
                    .Select(ToDto)
                    .ToArray();

            return new TypedWireValidationFaultDetail
            {
                Message = exception.ExceptionCode.ToString(),
                Results = results
            };
        }

        /// <summary>
        /// One cache is shared by all results in the detail, so results naming the same type get
        /// the same instance. An empty or missing message becomes "ValidationException".
        /// </summary>
        public static HuxleyValidationException FromFaultDetail(TypedWireValidationFaultDetail detail)
        {
            if (detail == null)
            {
                throw new ArgumentNullException(nameof(detail));
            }

            Dictionary<string, object> stubCache = new Dictionary<string, object>(StringComparer.Ordinal);
            List<IValidationResult> results = detail.Results == null
                ? new List<IValidationResult>()
                : detail.Results
                    .Where(r => r != null)
                    .Select(dto => FromDto(dto, stubCache))
                    .Cast<IValidationResult>()
                    .ToList();

            // Both paths use the same message fallback; with no usable results, an empty sequence
            // is passed.
            if (results.Count == 0)
            {
                return new HuxleyValidationException(Enumerable.Empty<IValidationResult>(), string.IsNullOrEmpty(detail.Message) ? "ValidationException" : detail.Message);
            }

            return new HuxleyValidationException(results, string.IsNullOrEmpty(detail.Message) ? "ValidationException" : detail.Message);
        }

        /// <summary>
        /// The business object is reduced to its assembly-qualified type name, or null when there
        /// is none.
        /// </summary>
        private static TypedWireValidationResultDto ToDto(IValidationResult result)
        {
            return new TypedWireValidationResultDto
            {
                Severity = result.Severity,
                PropertyName = result.PropertyName,
                Code = result.Code,
                BusinessObjectTypeName = result.BusinessObject?.GetType().AssemblyQualifiedName,
                Parameters = ToSafeParameterStrings(result.Parameters)
            };
        }

        /// <summary>
        /// Parameters come back as strings whatever their original types; for example, an int 5
        /// sent as "5" returns as "5".
        /// </summary>
        private static SimpleValidationResult FromDto(TypedWireValidationResultDto dto, IDictionary<string, object> stubCache)
        {
            return new SimpleValidationResult
            {
                Severity = dto.Severity,
                PropertyName = dto.PropertyName,
                Code = dto.Code,
                Parameters = dto.Parameters == null ? null : dto.Parameters.Cast<object>().ToArray(),
                BusinessObject = GetOrCreateStubBusinessObject(dto.BusinessObjectTypeName, stubCache)
            };
        }

        /// <summary>
        /// Blank names give null; otherwise the first lookup of a name creates the instance and
        /// later lookups reuse it.
        /// </summary>
        private static object GetOrCreateStubBusinessObject(string assemblyQualifiedName, IDictionary<string, object> stubCache)
        {
            if (string.IsNullOrWhiteSpace(assemblyQualifiedName))
            {
                return null;
            }

            if (stubCache != null && stubCache.TryGetValue(assemblyQualifiedName, out object existing))
            {
                return existing;
            }

            object created = CreateStubBusinessObject(assemblyQualifiedName);
            if (stubCache != null)
            {
                stubCache[assemblyQualifiedName] = created;
            }

            return created;
        }

        private static object CreateStubBusinessObject(string assemblyQualifiedName)
        {
            if (string.IsNullOrWhiteSpace(assemblyQualifiedName))
            {
                return null;
            }

            try
            {
                // Only the client's own loaded assemblies are searched; none is loaded by name from the reply.
                Type entityType = Type.GetType(assemblyQualifiedName,
                    name => AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.FullName == name.FullName), null, throwOnError: false);
                // Abstract types and interfaces cannot be instantiated, so they give null.
                if (entityType == null || entityType.IsAbstract || entityType.IsInterface)
                {
                    return null;
                }

                // Creates the object without running any constructor, so every field holds its
                // default value.
                return FormatterServices.GetUninitializedObject(entityType);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A null array and an empty array both map to null, so an empty parameter list comes back
        /// as null.
        /// </summary>
        private static string[] ToSafeParameterStrings(object[] parameters)
        {
            if (parameters == null || parameters.Length == 0)
            {
                return null;
            }

            return parameters.Select(ToSafeParameterString).ToArray();
        }

        private static string ToSafeParameterString(object parameter)
        {
            if (parameter == null)
            {
                return null;
            }

            Type parameterType = parameter.GetType();
            // Primitives, enums, strings, decimals and DateTime values are formatted with the
            // invariant culture, so 1.5 becomes "1.5" and an enum becomes its name. Other types
            // become null in their slot, which keeps parameter positions intact.
            if (parameterType.IsPrimitive ||
                parameterType.IsEnum ||
                parameter is string ||
                parameter is decimal ||
                parameter is DateTime)
            {
                return Convert.ToString(parameter, CultureInfo.InvariantCulture);
            }

            return null;
        }
    }
}
