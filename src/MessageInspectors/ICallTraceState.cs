/*
 * Read-only view of one traced call: its trace id, session id, start time, action and dispatch
 * name.
 */
using System;

namespace VALNEVIK.Huxley.ServiceModel.MessageInspectors
{
    public interface ICallTraceState
    {
        Guid CallTraceId { get; }
        Guid SessionId { get; }
        DateTime StartTime { get; }
        string Action { get; }
        string DispatchName { get; }
    }
}
