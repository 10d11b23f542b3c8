/*
 * Replaces every DataContractSerializerOperationBehavior on an endpoint's operations with a newly
 * built plain one in the same position, carrying over only IgnoreExtensionDataObject and
 * MaxItemsInObjectGraph. Find also matches derived types, so any derived serializer behavior
 * installed earlier is swapped back for the standard one.
 */
using System;
using System.ServiceModel.Description;

namespace VALNEVIK.Huxley.ServiceModel.Common
{
    public static class DataContractSerializerRestore
    {
        public static void Restore(ServiceEndpoint endpoint)
        {
            if (endpoint == null)
            {
                throw new ArgumentNullException("endpoint");
            }
            foreach (OperationDescription operation in endpoint.Contract.Operations)
            {
                var operationBehavior = operation.Behaviors.Find<DataContractSerializerOperationBehavior>();
                if (operationBehavior != null)
                {
                    var ignoreExtensionDataObject = operationBehavior.IgnoreExtensionDataObject;
                    var maxItemsInObjectGraph = operationBehavior.MaxItemsInObjectGraph;
                    var behaviourIndex = operation.Behaviors.IndexOf(operationBehavior);
                    // Keeping the original index preserves the order in which the operation's
                    // behaviors are applied.
                    operation.Behaviors.Remove(operationBehavior);
                    operation.Behaviors.Insert(behaviourIndex,
                        new DataContractSerializerOperationBehavior(operation)
                        {
                            IgnoreExtensionDataObject = ignoreExtensionDataObject,
                            MaxItemsInObjectGraph = maxItemsInObjectGraph
                        });
                }
            }
        }
    }
}
