// Stand-in for VALNEVIK.ARLive.Dynamic (the product's dynamic type assembly): new instances of an
// interface with settable properties, made by Castle.Core's DictionaryAdapter.
using System.Collections;
using Castle.Components.DictionaryAdapter;

namespace VALNEVIK.ARLive.Dynamic
{
    public static class ARLiveDynamicType<T>
    {
        private static readonly DictionaryAdapterFactory Factory = new DictionaryAdapterFactory();

        public static T NewInstance()
        {
            return Factory.GetAdapter<T>(new Hashtable());
        }
    }
}
