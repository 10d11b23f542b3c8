using System.ServiceModel.Channels;

namespace VALNEVIK.Huxley.ServiceModel.Compression
{
    /// <summary>
    /// A binding made of its inner binding's elements, so that the inner binding stays reachable
    /// and its settings can still be changed before the channel is built.
    /// </summary>
    public class CustomBinding<TBinding> : Binding where TBinding : Binding
    {
        public CustomBinding(TBinding innerBinding)
        {
            InnerBinding = innerBinding;
        }

        public TBinding InnerBinding { get; }

        public override string Scheme => InnerBinding.Scheme;

        public override BindingElementCollection CreateBindingElements()
        {
            return InnerBinding.CreateBindingElements();
        }
    }
}
