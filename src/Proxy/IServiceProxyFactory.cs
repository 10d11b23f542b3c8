using System.ServiceModel.Channels;

namespace VALNEVIK.Huxley.ServiceModel.Proxy
{
    // intended for internal use only
    internal interface IServiceProxyFactory
    {
        IChannel CreateServiceProxy();
    }
}
