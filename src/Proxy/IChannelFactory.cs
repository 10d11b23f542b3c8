/*
 * Contract for creating service channels, either untyped or as TService. It exposes the contract
 * type and service context it serves and raises a Faulted event.
 */
using System;
using System.ServiceModel;
using VALNEVIK.Huxley.Utilities.ServiceContext;

namespace VALNEVIK.Huxley.ServiceModel.Proxy
{
    public interface IChannelFactory
    {
        object CreateChannel();

        TService CreateChannel<TService>();

        Type ServiceContractType { get; }

        IServiceContext ServiceContext { get; }

        event EventHandler Faulted;
    }
}
