/*
 * Returns the entity set surrogate for types IsEntitySet accepts and the entity reference
 * surrogate for those IsEntityRef accepts, checked in that order, and defers every other type to
 * the base SurrogateSelector.
 */
using System;
using System.Runtime.Serialization;

namespace VALNEVIK.Huxley.ServiceModel.Serialization
{
    public sealed class SerializationSurrogateSelector : SurrogateSelector
    {
        public override ISerializationSurrogate GetSurrogate(Type type, StreamingContext context, out ISurrogateSelector selector)
        {
            if (type.IsEntitySet())
            {
                selector = null;
                return new EntitySetSerializationSurrogate();
            }

            if (type.IsEntityRef())
            {
                selector = null;
                return new EntityRefSerializationSurrogate();
            }

            return base.GetSurrogate(type, context, out selector);
        }
    }
}
