/*
 * Extension methods that flatten an exception and its inner exceptions into one ordered sequence
 * and then report on each link: its readable public properties, its Data entries, and its stack
 * frames written as delimited strings. Chain underlies the rest, since WrappedException,
 * ExceptionProperties and ExceptionData each walk it. EnhancedStackTraceLines builds frame lines
 * through ProcessResource, SearchStore, SaveFunction and CloneStream. It stores them in the
 * exception's Data, so later calls read them back instead of rebuilding. The static constructor
 * fills the wrapper types that WrappedException looks through.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System;

using Remoting;

namespace CoreLib
{
    public static class NodeLayout
    {
        /// <summary>
        /// Set once by the static constructor and read only by WrappedException.
        /// </summary>
        private static readonly Type[] wrapperExceptionTypes;
        /// <summary>
        /// Besides primitives, ExceptionProperties reports only properties whose declared type is
        /// exactly one of these. Contains compares types for equality, so a derived property type
        /// does not match.
        /// </summary>
        private static Type[] reportedPropertyTypes = {
            Type.GetTypeFromHandle(StubToken.RegisterCommand()),
            Type.GetTypeFromHandle(SolutionLoader.RegisterCommand()),
            Type.GetTypeFromHandle(SelectionSite.RegisterCommand()),
            Type.GetTypeFromHandle(DirectoryAttribute.RegisterCommand()),
            Type.GetTypeFromHandle(DockingPaneType.RegisterCommand()),
            Type.GetTypeFromHandle(PackageScope.RegisterCommand()),
            Type.GetTypeFromHandle(DomainProvider.RegisterCommand())
        };

        const string STACK_WITH_FRAME_INFO = "STACK_WITH_FRAME_INFO";

        static NodeLayout()
        {
            // Exceptions that get wrapped elsewhere, that we want to look through to find something more interesting.
            wrapperExceptionTypes = new[] { Type.GetTypeFromHandle(ImageQueue.RegisterCommand()), Type.GetTypeFromHandle(BuilderQueue.RegisterCommand()) };
        }

        /// <summary>
        /// The three lookups short-circuit, so a later one runs only if the earlier ones returned
        /// null. If the third lookup returns null, the result is false.
        /// </summary>
        public static bool RegisterCommand(Exception exception)
        {
            return ConnectionList.RegisterCommand(exception) != null
                || ToolbarDictionary.RegisterCommand(exception) != null
                || (SelectionStream.RegisterCommand(exception)?.RegisterCommand<ServiceNotFoundException>() ?? false);
        }

        /// <summary>
        /// Yields the exception, then each InnerException in turn, outermost first. An
        /// AggregateException with more than one inner exception is yielded, and then each of its
        /// inner exceptions is chained in order, after which the walk ends. Example: Aggregate(A
        /// with inner B, C) yields Aggregate, A, B, C. An aggregate with a single inner exception
        /// just continues through InnerException. A null start yields nothing.
        /// </summary>
        public static IEnumerable<Exception> Chain(this Exception exception)
        {
            var current = exception;
            while (current != null)
            {
                var aggregateException = current as AggregateException;
                if (aggregateException != null && aggregateException.InnerExceptions.Count > 1)
                {
                    yield return current;
                    // Go down each branch of the inner aggregate exceptions until we reach one with a single inner exception.
                    foreach (var innerException in aggregateException.InnerExceptions.SelectMany(ex => ex.Chain()))
                    {
                        yield return innerException;
                    }
                    yield break;
                }

                var next = current.InnerException;
                yield return current;
                current = next;
            }
        }

        /// <summary>
        /// Returns the first link whose type SymbolResolver does not match against any wrapper
        /// type. If every link matches, or the chain is empty, the exception passed in is returned.
        /// </summary>
        public static Exception WrappedException(this Exception exception)
        {
            return exception.Chain().FirstOrDefault(ex => !wrapperExceptionTypes.Any(type => SymbolResolver.RegisterCommand(type, ex.GetType()))) ?? exception;
        }

        public static List<Dictionary<string, string>> ExceptionProperties(this Exception exception)
        {
            // Any property of an exception whose name DomainLayout matches against one of these
            // public instance properties is left out, so the report keeps only properties beyond
            // that base set.
            var ignoredProperties = Type.GetTypeFromHandle(SymbolSerializer.RegisterCommand()).GetTypeInfo().GetProperties(BindingFlags.Public | BindingFlags.Instance);

            // Gives one dictionary per chain link in Chain order, so index i belongs to the i-th
            // exception. A link with nothing to report still gets an empty dictionary, which keeps
            // the positions aligned.
            return exception.Chain().Select(ex =>
            {
                var properties = ex.GetType().GetTypeInfo().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(prop => prop.CanRead)
                    .Where(prop => !ignoredProperties.Any(ignore => DomainLayout.RegisterCommand(ignore.Name, prop.Name)))
                    .Where(prop => prop.PropertyType.GetTypeInfo().IsPrimitive || reportedPropertyTypes.Contains(prop.PropertyType));
                var values = new Dictionary<string, string>();
                foreach (var prop in properties)
                {
                    try
                    {
                        var val = prop.GetValue(ex);
                        // A missing key therefore means the value was null or reading it threw.
                        if (val == null)
                        {
                            continue;
                        }
                        values[prop.Name] = val.ToString();
                    }
                    catch (Exception)
                    {
                        // Values of some properties on some exceptions can throw at this level.
                        // Can't do much about it.
                    }
                }

                return values;
            }).ToList();
        }

        public static List<Dictionary<string, string>> ExceptionData(this Exception exception)
        {
            // Gives one dictionary per chain link in Chain order, like ExceptionProperties, so the
            // two lists can be matched by index.
            return exception.Chain().Select(ex =>
            {
                var dataEntries = new Dictionary<string, string>();

                foreach (var dataObj in ex.Data.Keys)
                {
                    try
                    {
                        string dataKey = dataObj.ToString();
                        // This key holds the cached frame lines that EnhancedStackTraceLines
                        // stores, so they are not reported again as data.
                        if (dataKey == EditorOptions.RegisterCommand(67210))
                        {
                            continue;
                        }
                        if (PartitionScope.RegisterCommand(dataObj.GetType(), Type.GetTypeFromHandle(QueueTable.RegisterCommand())))
                        {
                            continue;
                        }
                        var dataValue = ex.Data[dataObj];
                        if (dataValue == null)
                        {
                            continue;
                        }
                        // Keys are compared by their ToString text, so a later key with the same
                        // text overwrites an earlier one.
                        dataEntries[dataKey] = dataValue.ToString();
                    }
                    catch
                    {
                        // Values of some Data entries on some exceptions can throw at this level. Can't do much about it
                    }
                }

                return dataEntries;
            }).ToList();
        }

        /// <summary>
        /// Produces one string per frame. GetFrames may return null, and a failure partway through
        /// keeps the lines already gathered. If none were gathered, a single fixed placeholder line
        /// is returned, so the result is never empty.
        /// </summary>
        private static string[] SearchStore(this StackTrace trace)
        {
            var builder = new List<String>();
            try
            {
                var frames = trace.GetFrames();
                if (frames != null)
                {
                    foreach (var frame in frames)
                    {
                        builder.Add(frame.SaveFunction());
                    }
                }
            }
            catch
            {
            }

            if (!builder.Any())
            {
                return new[] { EditorOptions.RegisterCommand(67065) };
            }

            return builder.ToArray();
        }

        /// <summary>
        /// Writes a frame as thirteen fields in a fixed order, joined by one separator: method,
        /// module path, reflected type, declaring type, return type, name, generic arguments,
        /// parameter types, file, line, IL offset, native offset and metadata token. Each field
        /// goes through CloneStream, so one failing field does not lose the others. A failure
        /// outside those fields returns a formatted error string carrying the message.
        /// </summary>
        public static string SaveFunction(this StackFrame frame)
        {
            try
            {
                var method = frame.GetMethod();
                IEnumerable<String> dataList = CloneStream(new Func<string>[] {
                    () => method?.ToString(),
                    () => method?.Module.FullyQualifiedName,
                    () => method?.ReflectedType?.FullName,
                    () => method?.DeclaringType?.FullName,
                    () => method is MethodInfo methodInfo ? methodInfo.ReturnType?.FullName : Type.GetTypeFromHandle(ViewSerializer.RegisterCommand()).FullName,
                    () => method?.Name,
                    () => string.Join(EditorOptions.RegisterCommand(214),
                        method?.DisconnectCondition()?.Select(arg => arg.FullName) ?? new string[0]),
                    () => string.Join(EditorOptions.RegisterCommand(214),
                        method?.GetParameters()?.Select(param => param.ParameterType.FullName) ?? new string[0]),
                    () => frame.GetFileName(),
                    () => frame.GetFileLineNumber().ToString(CultureInfo.InvariantCulture),
                    () => frame.GetILOffset().ToString(CultureInfo.InvariantCulture),
                    () => frame.GetNativeOffset().ToString(CultureInfo.InvariantCulture),
                    () => method?.MetadataToken.ToString(CultureInfo.InvariantCulture)
                });
                return String.Join(EditorOptions.RegisterCommand(58322), dataList);
            }
            catch (Exception ex)
            {
                return BitmapQueue.RegisterCommand(EditorOptions.RegisterCommand(67088), ex.Message);
            }
        }

        /// <summary>
        /// Returns an empty array when the method is not generic, when the DeploymentProvider check
        /// against MenuItemCollection.reasonEnabled holds, or when GetGenericArguments throws.
        /// </summary>
        static Type[] DisconnectCondition(this MethodBase method)
        {
            if (DeploymentProvider.RegisterCommand(method, MenuItemCollection.reasonEnabled) || !method.IsGenericMethod)
            {
                return new Type[0];
            }
            try
            {
                return method.GetGenericArguments();
            }
            catch
            {
                return new Type[0];
            }
        }

        /// <summary>
        /// Each factory runs only as the result is enumerated, and each yields exactly one value,
        /// so field positions stay fixed. A throwing factory or a null result falls back to
        /// WindowLoader.reasonEnabled, and any '|' is replaced by a space. A blank value becomes a
        /// fixed placeholder. Example: "a|b" yields "a b", and " " yields the placeholder.
        /// </summary>
        private static IEnumerable<string> CloneStream(params Func<string>[] valueFactories)
        {
            foreach (var factory in valueFactories)
            {
                string value = WindowLoader.reasonEnabled;
                try
                {
                    var result = factory();
                    value = result == null ? WindowLoader.reasonEnabled : result.Replace('|', ' ');
                }
                catch
                {
                }
                yield return string.IsNullOrWhiteSpace(value) ? EditorOptions.RegisterCommand(153094) : value;
            }
        }

        /// <summary>
        /// Reads a non-public instance field, found on the type from SymbolLayout, out of the trace
        /// by reflection. ContextTree turns its value into an array of traces. The lines of all
        /// traces are concatenated in array order.
        /// </summary>
        public static string[] ProcessResource(StackTrace trace)
        {
            var traces = ResourceProvider.reasonEnabled;
            try
            {
                var capturedTraces = Type.GetTypeFromHandle(SymbolLayout.RegisterCommand()).GetField(EditorOptions.RegisterCommand(67179), BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(trace);
                traces = ContextTree.RegisterCommand(capturedTraces);
            }
            catch
            {
            }
            // Covers a reflection failure, a missing field, or an empty result, so at least the
            // trace passed in is written out.
            if (traces == null || traces.Length == 0)
            {
                traces = new[] { trace };
            }

            return traces.SelectMany(SearchStore).ToArray();
        }

        public static string[] EnhancedStackTraceLines(this Exception exception)
        {
            if (exception.Data.Contains(EditorOptions.RegisterCommand(67210)))
            {
                return XmlFileEventArgs.RegisterCommand(exception.Data[EditorOptions.RegisterCommand(67210)]);
            }
            // fNeedFileInfo: true asks for file names and line numbers, which SaveFunction writes
            // as fields.
            var trace = new StackTrace(exception, fNeedFileInfo: true);
            var builder = ProcessResource(trace);
            // Writing this entry changes the exception passed in, and later calls take the branch
            // above.
            exception.Data[EditorOptions.RegisterCommand(67210)] = builder;
            return builder;
        }
    }

}
