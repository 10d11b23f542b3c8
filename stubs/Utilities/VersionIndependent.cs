// Stand-ins for the product's version-independent utilities assembly
// (VALNEVIK.Huxley.VersionIndependent.Utilities.*): logging through System.Diagnostics.Trace, the
// hosting program's context, SQL CE exception recognition and attribute lookup.
using System;
using System.Diagnostics;
using System.Globalization;

namespace VALNEVIK.Huxley.VersionIndependent.Utilities.Logging
{
    public interface ILogger
    {
        void Debug(string format, params object[] args);

        void Information(string format, params object[] args);

        void InformationException(string message, Exception e);

        void ErrorException(string message, Exception e);
    }

    public static class LogManager
    {
        public static ILogger Logger { get; } = new TraceLogger("Huxley");

        public static ILogger GetCurrentClassLogger()
        {
            var type = new StackFrame(1, false).GetMethod()?.DeclaringType;
            return new TraceLogger(type?.FullName ?? "Huxley");
        }

        public static ILogger GetLogger(string name)
        {
            return new TraceLogger(name);
        }

        private sealed class TraceLogger : ILogger
        {
            private readonly string _name;

            public TraceLogger(string name)
            {
                _name = name;
            }

            public void Debug(string format, params object[] args)
            {
                Trace.WriteLine(Format(format, args), _name + " DEBUG");
            }

            public void Information(string format, params object[] args)
            {
                Trace.TraceInformation("{0}: {1}", _name, Format(format, args));
            }

            public void InformationException(string message, Exception e)
            {
                Trace.TraceInformation("{0}: {1} {2}", _name, message, e);
            }

            public void ErrorException(string message, Exception e)
            {
                Trace.TraceError("{0}: {1} {2}", _name, message, e);
            }

            private static string Format(string format, object[] args)
            {
                return args == null || args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args);
            }
        }
    }
}

namespace VALNEVIK.Huxley.VersionIndependent.Utilities.Context
{
    public static class ApplicationContext
    {
        /// <summary>Set by the hosting program when it runs as a windows service.</summary>
        public static bool IsWindowsService { get; set; }
    }
}

namespace VALNEVIK.Huxley.VersionIndependent.Utilities.SQL
{
    public static class SqlCeHelper
    {
        /// <summary>True for System.Data.SqlServerCe.SqlCeException, known by its type's name since
        /// that assembly is not referenced.</summary>
        public static bool IsSqlCeException(Exception exception)
        {
            return exception != null && exception.GetType().FullName == "System.Data.SqlServerCe.SqlCeException";
        }
    }
}

namespace VALNEVIK.Huxley.VersionIndependent.Utilities.CommandLineApplication
{
    public static class Extensions
    {
        /// <summary>The type's attribute of type T, or null when it has none.</summary>
        public static T GetCustomAttribute<T>(Type type) where T : Attribute
        {
            return (T)Attribute.GetCustomAttribute(type, typeof(T));
        }
    }
}
