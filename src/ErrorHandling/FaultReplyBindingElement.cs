/*
 * Puts a request-channel layer at the top of a client endpoint's binding that runs the endpoint's
 * exception-handling inspectors on fault replies itself. Apply rebuilds the binding as a
 * CustomBinding with this element first. Attach then hands over the client runtime's inspector
 * collection through an InspectorSource that the element and all its clones share, since WCF
 * builds the channel stack from clones. Until Attach runs, the source is empty and messages pass
 * through unchanged. On each request the channel calls BeforeSendRequest on the selected
 * inspectors and sends the request; on a fault reply it calls AfterReceiveReply with each
 * inspector's own correlation state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace VALNEVIK.Huxley.ServiceModel.ErrorHandling
{
    /// <summary>
    /// Hands each fault reply to the client's fault inspectors (ExceptionHandingClientMessageInspector
    /// or its typed-wire twin) before the client runtime reads it. Mono's client runtime reads a
    /// fault's detail itself and never shows it to the message inspectors.
    /// </summary>
    public class FaultReplyBindingElement : BindingElement
    {
        /// <summary>Shared by the element's clones, which the channel stack is built from.</summary>
        private readonly InspectorSource _source;

        private FaultReplyBindingElement(InspectorSource source)
        {
            _source = source;
        }

        /// <summary>Puts the element on top of the endpoint's binding, before its channel factory
        /// is built. A binding that cannot build request channels (the federation one, whose
        /// channels are sessionful) is left as it is.</summary>
        public static void Apply(ServiceEndpoint endpoint)
        {
            var elements = endpoint.Binding.CreateBindingElements();
            // Apply does nothing if the element is already present, so calling it twice inserts
            // one element. It also does nothing if the binding cannot build IRequestChannel
            // factories, the only channel shape this layer makes.
            if (elements.Find<FaultReplyBindingElement>() != null || !endpoint.Binding.CanBuildChannelFactory<IRequestChannel>())
            {
                return;
            }

            // Index 0 makes this the outermost element. It sees the request as the client runtime
            // hands it down, and the reply after the encoder below has turned it into a Message.
            elements.Insert(0, new FaultReplyBindingElement(new InspectorSource()));
            // Name and Namespace are copied so the endpoint's binding keeps its identity. The
            // endpoint now holds the new CustomBinding, so later changes to the old binding object
            // no longer reach it.
            endpoint.Binding = new CustomBinding(elements) { Name = endpoint.Binding.Name, Namespace = endpoint.Binding.Namespace };
        }

        /// <summary>Gives the element on the endpoint's binding the client runtime's inspectors.</summary>
        public static void Attach(ServiceEndpoint endpoint, ICollection<IClientMessageInspector> inspectors)
        {
            // Only a CustomBinding holding the element is touched, and any other binding is left
            // as it is. The element found here shares its InspectorSource with the clones in the
            // channel stack, so setting it here reaches them too.
            var element = (endpoint.Binding as CustomBinding)?.Elements.Find<FaultReplyBindingElement>();
            if (element != null)
            {
                // The collection is stored by reference, so inspectors added to it after Attach
                // are still picked up on the next request.
                element._source.Inspectors = inspectors;
            }
        }

        public override BindingElement Clone()
        {
            // The clone shares the same InspectorSource, not a copy; that is what lets Attach
            // reach channels built from clones.
            return new FaultReplyBindingElement(_source);
        }

        public override T GetProperty<T>(BindingContext context)
        {
            return context.GetInnerProperty<T>();
        }

        public override bool CanBuildChannelFactory<TChannel>(BindingContext context)
        {
            // Only IRequestChannel is accepted, matching the check Apply makes on the whole
            // binding.
            return typeof(TChannel) == typeof(IRequestChannel) && context.CanBuildInnerChannelFactory<TChannel>();
        }

        public override IChannelFactory<TChannel> BuildChannelFactory<TChannel>(BindingContext context)
        {
            // The cast through object is needed because TChannel is generic. It holds only when
            // TChannel is IRequestChannel, which CanBuildChannelFactory requires.
            return (IChannelFactory<TChannel>)(object)new FaultReplyChannelFactory(context.BuildInnerChannelFactory<IRequestChannel>(), this);
        }

        private IClientMessageInspector[] FaultInspectors()
        {
            // This is read on every request. A null collection gives an empty array, so no
            // inspector runs. Only the two exception-handling inspector types are kept; any other
            // inspector in the collection is skipped here.
            return (_source.Inspectors ?? new IClientMessageInspector[0])
                .Where(i => i is ExceptionHandingClientMessageInspector || i is TypedWireExceptionHandlingClientMessageInspector)
                .ToArray();
        }

        private sealed class InspectorSource
        {
            /// <summary>
            /// This field is written by Attach and read by channels during requests. There is no
            /// locking.
            /// </summary>
            public ICollection<IClientMessageInspector> Inspectors;
        }

        private sealed class FaultReplyChannelFactory : ChannelFactoryBase<IRequestChannel>
        {
            private readonly IChannelFactory<IRequestChannel> _inner;
            private readonly FaultReplyBindingElement _element;

            public FaultReplyChannelFactory(IChannelFactory<IRequestChannel> inner, FaultReplyBindingElement element)
            {
                _inner = inner;
                _element = element;
            }

            /// <summary>
            /// Property queries try the inner factory first and fall back to the base class.
            /// </summary>
            public override T GetProperty<T>() => _inner.GetProperty<T>() ?? base.GetProperty<T>();

            protected override IRequestChannel OnCreateChannel(EndpointAddress address, Uri via)
            {
                // Each channel gets the element so that it reads the shared inspector source at
                // request time.
                return new FaultReplyChannel(this, _inner.CreateChannel(address, via), _element);
            }

            protected override void OnOpen(TimeSpan timeout) => _inner.Open(timeout);

            protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state) => _inner.BeginOpen(timeout, callback, state);

            protected override void OnEndOpen(IAsyncResult result) => _inner.EndOpen(result);

            protected override void OnClose(TimeSpan timeout)
            {
                // base.OnClose closes the channels this factory created before the inner factory
                // is closed beneath them.
                base.OnClose(timeout);
                _inner.Close(timeout);
            }

            protected override void OnAbort()
            {
                base.OnAbort();
                _inner.Abort();
            }
        }

        private sealed class FaultReplyChannel : ChannelBase, IRequestChannel
        {
            private readonly IRequestChannel _inner;
            private readonly FaultReplyBindingElement _element;

            public FaultReplyChannel(ChannelManagerBase manager, IRequestChannel inner, FaultReplyBindingElement element)
                : base(manager)
            {
                _inner = inner;
                _element = element;
            }

            public EndpointAddress RemoteAddress => _inner.RemoteAddress;

            public Uri Via => _inner.Via;

            public override T GetProperty<T>() => _inner.GetProperty<T>() ?? base.GetProperty<T>();

            public Message Request(Message message) => Request(message, DefaultSendTimeout);

            public Message Request(Message message, TimeSpan timeout)
            {
                // The fault inspectors take their correlation state (the call trace id) from the request.
                var inspectors = _element.FaultInspectors();
                // Each inspector's return value is stored by position and handed back to that same
                // inspector on the reply. The inspectors get null as the client channel.
                var correlationStates = new object[inspectors.Length];
                for (var i = 0; i < inspectors.Length; i++)
                {
                    correlationStates[i] = inspectors[i].BeforeSendRequest(ref message, null);
                }

                // The message sent may be one an inspector replaced through its ref parameter.
                var reply = _inner.Request(message, timeout);
                // The loop stops at once for a null or non-fault reply, so normal replies pass
                // through untouched. If an inspector throws, for example to turn the fault into an
                // exception, the exception reaches the caller and later inspectors do not run.
                for (var i = 0; reply != null && reply.IsFault && i < inspectors.Length; i++)
                {
                    inspectors[i].AfterReceiveReply(ref reply, correlationStates[i]);
                }
                return reply;
            }

            public IAsyncResult BeginRequest(Message message, AsyncCallback callback, object state) => BeginRequest(message, DefaultSendTimeout, callback, state);

            public IAsyncResult BeginRequest(Message message, TimeSpan timeout, AsyncCallback callback, object state)
            {
                // The asynchronous form runs the synchronous Request through a delegate's
                // BeginInvoke, so it follows the same inspector path.
                Func<Message> request = () => Request(message, timeout);
                return request.BeginInvoke(callback, state);
            }

            public Message EndRequest(IAsyncResult result)
            {
                // The result is cast back to the remoting AsyncResult to recover the delegate.
                // That works only for results returned by this BeginRequest.
                return ((Func<Message>)((System.Runtime.Remoting.Messaging.AsyncResult)result).AsyncDelegate).EndInvoke(result);
            }

            /// <summary>
            /// Opening, closing and aborting the channel go straight to the inner channel.
            /// </summary>
            protected override void OnOpen(TimeSpan timeout) => _inner.Open(timeout);

            protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state) => _inner.BeginOpen(timeout, callback, state);

            protected override void OnEndOpen(IAsyncResult result) => _inner.EndOpen(result);

            protected override void OnClose(TimeSpan timeout) => _inner.Close(timeout);

            protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state) => _inner.BeginClose(timeout, callback, state);

            protected override void OnEndClose(IAsyncResult result) => _inner.EndClose(result);

            protected override void OnAbort() => _inner.Abort();
        }
    }
}
