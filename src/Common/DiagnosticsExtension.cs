/*
 * Holds per-instance-context diagnostic data (a start time, an operation name and a contract name)
 * as an InstanceContext extension whose Attach and Detach do nothing.
 */
using System;
using System.ServiceModel;

namespace VALNEVIK.Huxley.ServiceModel.Common
{
    public class DiagnosticsExtension : IExtension<InstanceContext>
    {
        public TimeSpan StartTime { get; set; }

        public string OperationName { get; set; }

        public string ServiceContractName { get; set; }

        public void Attach(InstanceContext owner)
        { }

        public void Detach(InstanceContext owner)
        { }
    }
}
