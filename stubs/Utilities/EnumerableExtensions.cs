// Stand-in for the ForEach extension of the product's utilities assembly.
using System;
using System.Collections.Generic;

namespace VALNEVIK.Huxley.Utilities
{
    public static class EnumerableExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
            {
                action(item);
            }
        }
    }
}
