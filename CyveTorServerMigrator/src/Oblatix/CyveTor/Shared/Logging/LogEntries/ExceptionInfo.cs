/*
 * Captures an exception and its inner chain as plain data for logging and renders it back to text.
 * Create copies the type name, message, stack trace and Data at each level, recursing through
 * InnerException. It appends extra details from a per-type provider registry, searched along the
 * exception's base types. The static constructor registers providers for
 * ReflectionTypeLoadException and SEHException, and callers can add or replace others at run time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace Oblatix.CyveTor.Shared.Logging.LogEntries
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// Renders each entry as 'key:' with its value on the next line and a blank line between
        /// entries; an empty dictionary gives an empty string. The dictionary must not be null.
        /// </summary>
        public static string ToExceptionDataString(this IDictionary data)
        {
            if (data.Count != 0)
            {
                return string.Join("\r\n\r\n", data.Keys.Cast<object>().Select(k => $"{k}:\r\n{data[k]}"));
            }
            else
            {
                return string.Empty;
            }
        }
    }

    public class ExceptionInfo
    {
        /// <summary>
        /// Keyed by exact exception type, shared process-wide and read by GetExceptionDetails.
        /// </summary>
        static readonly Dictionary<Type, Func<Exception, string>> _exceptionDetailsProviders
            = new Dictionary<Type, Func<Exception, string>>();

        static ExceptionInfo()
        {
            // Lists each loader exception with its own details, then every non-dynamic loaded
            // assembly with its full name and location. Provider text starts with a space because
            // it is appended straight onto the message.
            RegisterExceptionDetailsProvider<ReflectionTypeLoadException>(exception => $" (LoaderExceptions: {string.Join("; ", exception.LoaderExceptions.Select(e => e + GetExceptionDetails(e)))}\r\nLoaded assemblies:\r\n{string.Join("\r\n", AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).Select(a => $"{a.FullName}; {a.Location}"))})");

            RegisterExceptionDetailsProvider<SEHException>(exception => $" (ErrorCode={exception.ErrorCode}, HResult={exception.HResult}, CanResume={exception.CanResume()})");
        }

        public static ExceptionInfo Create(Exception exception)
        {
            return Create<ExceptionInfo>(exception);
        }

        public static void RegisterExceptionDetailsProvider<TException>(Func<TException, string> getExceptionDetails) where TException : Exception
        {
            // Wraps the typed callback in a cast so it fits the Type-keyed dictionary; registering
            // the same type again replaces the earlier provider.
            _exceptionDetailsProviders[typeof(TException)] = (ex) => getExceptionDetails((TException)ex);
        }

        protected static TExceptionInfo Create<TExceptionInfo>(Exception exception) where TExceptionInfo : ExceptionInfo, new()
        {
            // Ends the recursion: a null inner exception yields a null InnerExceptionInfo.
            if (exception == null)
            {
                return null;
            }
            // Inner levels are always built with the base Create, so they are ExceptionInfo even
            // when the outer object is an ExceptionLogEntry.
            return new TExceptionInfo
            {
                ErrorType = exception.GetType().ToString(),
                Message = exception.Message + GetExceptionDetails(exception),
                StackTrace = exception.StackTrace,
                Data = exception.Data,
                InnerExceptionInfo = Create(exception.InnerException)
            };
        }

        /// <summary>
        /// Walks from the exception's own type up through its base types and uses the first
        /// registered provider. A subclass of ReflectionTypeLoadException without its own provider
        /// uses that class's provider, while InvalidOperationException climbs to Exception and
        /// yields an empty string.
        /// </summary>
        static string GetExceptionDetails(Exception exception)
        {
            var type = exception.GetType();
            Func<Exception, string> detailsProvider;
            while (!_exceptionDetailsProviders.TryGetValue(type, out detailsProvider))
            {
                if (type == typeof(Exception))
                {
                    return string.Empty;
                }

                type = type.BaseType;
                // Stops when there is no further base type, before a null key could reach the
                // dictionary.
                if (type == null)
                {
                    return string.Empty;
                }
            }
            return detailsProvider(exception);
        }

        public string ErrorType { get; set; }

        public string Message { get; set; }

        public string StackTrace { get; set; }

        public IDictionary Data { get; set; }

        public ExceptionInfo InnerExceptionInfo { get; set; }

        /// <summary>
        /// Writes each level as 'Type: message' followed by its stack trace, plus the Data block
        /// when it is non-empty. The inner-exception marker is written only when another level
        /// follows.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            var exceptionInfo = this;

            while (exceptionInfo != null)
            {
                sb.AppendFormat("{0}: {1}", exceptionInfo.ErrorType, exceptionInfo.Message).AppendLine().AppendLine(exceptionInfo.StackTrace);

                var exceptionData = exceptionInfo.Data.ToExceptionDataString();
                if (!string.IsNullOrEmpty(exceptionData))
                {
                    sb.AppendLine().AppendLine(exceptionData);
                }

                exceptionInfo = exceptionInfo.InnerExceptionInfo;
                if (exceptionInfo != null)
                {
                    sb.AppendLine("\r\n--- Inner Exception ---");
                }
            }
            return sb.ToString();
        }
    }

    public class ExceptionLogEntry : ExceptionInfo
    {
        /// <summary>
        /// Hides the base Create so callers get an ExceptionLogEntry directly, filled with the same
        /// data as ExceptionInfo.Create.
        /// </summary>
        public new static ExceptionLogEntry Create(Exception exception)
        {
            return Create<ExceptionLogEntry>(exception);
        }
    }
}
