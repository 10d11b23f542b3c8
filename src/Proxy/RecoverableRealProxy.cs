/*
 * Wraps a WCF service channel in a remoting proxy that replaces the channel when it faults. The
 * factory supplies a channel, and every call is forwarded to that channel's own RealProxy. A
 * Faulted event handler rebuilds the channel up to three times, and Invoke also rebuilds a faulted
 * channel before forwarding. One lock guards both replacement and every forwarded call, so calls
 * through one wrapper run one at a time.
 */
using System;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.ServiceModel;
using System.ServiceModel.Channels;
using VALNEVIK.Huxley.Utilities.ServiceContext;
using Newtonsoft.Json;
using System.Diagnostics;

namespace VALNEVIK.Huxley.ServiceModel.Proxy
{
	internal class RecoverableRealProxy : RealProxy
	{
		private readonly IServiceProxyFactory serviceProxyFactory;
		private RealProxy originalProxy;
		private IChannel transparentProxy;

		private Type _classToProxy;
		private IServiceContext _serviceContext;
		/// <summary>
		/// Decremented on every Faulted event; the values 2, 1 and 0 still rebuild, so events cause
		/// at most three rebuilds.
		/// </summary>
		private int recreateProxyRetries = 3;
        private readonly object lockObject = new object();

		internal RecoverableRealProxy(IServiceProxyFactory serviceProxyFactory, Type classToProxy, IServiceContext serviceContext)
			: base(classToProxy)
		{
			_classToProxy = classToProxy;
			_serviceContext = serviceContext;

			if (serviceProxyFactory == null)
			{
				throw new ArgumentNullException("serviceProxyFactory");
			}

			this.serviceProxyFactory = serviceProxyFactory;

			CreateProxies(false);
		}

		/// <summary>
		/// (Re)creates 2 proxy references. <see name="originalProxy"></see> 
		/// and <see name="transparentProxy"></see>
		/// </summary>
		/// <param name="abortCurrentTransparentProxy"><see name="TransparentProxy"></see> to abort if not null after unsubscribing the fault event handler</param>
		private void CreateProxies(bool abortCurrentTransparentProxy)
		{
            lock (lockObject)
            {
                if (abortCurrentTransparentProxy && this.transparentProxy != null)
                {
                    // Another thread may already have replaced the faulted proxy; a healthy one is kept.
                    if (this.transparentProxy.State != CommunicationState.Faulted)
                    {
                        return;
                    }

                    // The handler is removed from the aborted channel so the discarded channel can
                    // no longer trigger a rebuild.
                    this.transparentProxy.Abort();
                    this.transparentProxy.Faulted -= this.TransparentProxyFaulted;
                }

                this.transparentProxy = this.serviceProxyFactory.CreateServiceProxy();

                // Get the original proxy for invoking the transparent proxy methods
                this.originalProxy = System.Runtime.Remoting.RemotingServices.GetRealProxy(transparentProxy);

                this.transparentProxy.Faulted += this.TransparentProxyFaulted;

                this.transparentProxy.Open();
            }
		}

		private void TransparentProxyFaulted(object sender, EventArgs e)
		{
			if (System.Threading.Interlocked.Decrement(ref this.recreateProxyRetries) >= 0)
				this.CreateProxies(true);
		}

        public override IMessage Invoke(IMessage msg)
        {
            // This check does not use the retry counter, so a faulted channel is rebuilt before
            // every call; CreateProxies checks the state again under the lock.
            if (this.transparentProxy.State == CommunicationState.Faulted)
            {
                // Ready transparentProxy to serve this call.
                this.CreateProxies(true);
            }

            lock (this.lockObject)
            {
                return this.originalProxy.Invoke(msg);
            }
        }

        [Conditional("DEBUG")]
        private static void TraceIncomingMessage(IMessage incomingMsg)
        {
        }

        [Conditional("DEBUG")]
        private static void TraceReturnMessage(IMessage returnMsg)
        {
        }
	}
}
