/*
 * Shared helpers for behaviors. One swaps each operation's serializer behavior for a
 * NetDataContractSerializerOperationBehavior. The others add error handlers to a channel
 * dispatcher and an exception inspector to a client runtime. The add helpers check by type first,
 * so applying them repeatedly adds no duplicates.
 */
using System;
using System.Linq;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using VALNEVIK.Huxley.ServiceModel.ErrorHandling;

namespace VALNEVIK.Huxley.ServiceModel.Common
{
    public abstract class HuxleyBehaviorBase
    {
        protected static void ReplaceSerializer(ServiceEndpoint endpoint)
        {
            if (endpoint == null)
            {
                throw new ArgumentNullException();
            }
            foreach (var operation in endpoint.Contract.Operations)
            {
                var operationBehavior = operation.Behaviors.Find<DataContractSerializerOperationBehavior>();
                // Mono's operations carry none until one is added; there it goes at the end.
                var index = operationBehavior == null ? operation.Behaviors.Count : operation.Behaviors.IndexOf(operationBehavior);
                if (operationBehavior != null) operation.Behaviors.Remove(operationBehavior);
                operationBehavior = new NetDataContractSerializerOperationBehavior(operation);
                // Reusing the old index keeps the behavior order. Setting MaxItemsInObjectGraph to
                // int.MaxValue stops an item count from cutting off large graphs.
                operation.Behaviors.Insert(index, operationBehavior);
                operationBehavior.MaxItemsInObjectGraph = int.MaxValue;
            }
        }

        protected void ApplyErrorHandlingBehavior(ChannelDispatcher dispatcher)
        {
            // OfType also matches subclasses, so a derived handler that is already present counts
            // and no second one is added.
            if (!dispatcher.ErrorHandlers.OfType<ErrorHandler>().Any())
            {
                dispatcher.ErrorHandlers.Add(new ErrorHandler(new ExceptionWatcher()));
            }
            if (!dispatcher.ErrorHandlers.OfType<LoggingErrorHandler>().Any())
            {
                dispatcher.ErrorHandlers.Add(new LoggingErrorHandler(new ExceptionWatcher()));
            }
        }

        protected void AddClientErrorMessageInspector(ClientRuntime runtime)
        {
            if (!runtime.MessageInspectors.OfType<ExceptionHandingClientMessageInspector>().Any())
            {
                runtime.MessageInspectors.Add(new ExceptionHandingClientMessageInspector());
            }
        }

    }
}
