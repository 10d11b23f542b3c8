// Stand-in for VALNEVIK.Huxley.Utilities.DateUtility (the product's utilities assembly): the clock
// that services and clients read.
using System;

namespace VALNEVIK.Huxley.Utilities
{
    public static class DateUtility
    {
        public static Func<DateTime> NowForServices = () => DateTime.UtcNow;

        public static DateTime NowForClient()
        {
            return DateTime.Now;
        }
    }
}
