using System;
using System.Collections.Generic;
using System.Reflection;

namespace Mindscape.LightSpeed.Linq
{
    /// <summary>
    /// Describes a CLR method, and what server side SQL function it maps to.
    /// </summary>
    public class ServerFunctionDescriptor
    {
        private static readonly Dictionary<MethodInfo, ServerFunctionDescriptor> _registeredDescriptors = new Dictionary<MethodInfo, ServerFunctionDescriptor>();

        private readonly string _sqlFunctionName;
        private readonly int _implicitArgumentIndex;

        /// <summary>
        /// Registers a managed method with a SQL function name.
        /// </summary>
        /// <param name="clrMethod">Method signature - cannot be generic.</param>
        /// <param name="sqlFunctionName">SQL function name.</param>
        /// <example><code>ServerFunctionDescriptor.Register(typeof(Convert).GetMethod("ToBoolean", new[] { typeof(long) }), "CAST");</code></example>
        public static void Register(MethodInfo clrMethod, string sqlFunctionName)
        {
            Register(clrMethod, sqlFunctionName, 0);
        }

        /// <summary>
        /// Registers a managed method with a SQL function name.
        /// </summary>
        /// <param name="clrMethod">Method signature - cannot be generic.</param>
        /// <param name="sqlFunctionName">SQL function name.</param>
        /// <param name="implicitArgumentIndex">The implicit argument's index in the SQL function's argument list.</param>
        /// <example><code>ServerFunctionDescriptor.Register(typeof(string).GetMethod("StartsWith"), "CHARINDEX", 1);</code></example>
        public static void Register(MethodInfo clrMethod, string sqlFunctionName, int implicitArgumentIndex)
        {
            var descriptor = new ServerFunctionDescriptor(sqlFunctionName, implicitArgumentIndex);
            _registeredDescriptors[clrMethod] = descriptor;
        }

        /// <summary>
        /// Initializes a new <see cref="ServerFunctionDescriptor"/>.
        /// </summary>
        /// <param name="sqlFunctionName"></param>
        /// <param name="implicitArgumentIndex"></param>
        private ServerFunctionDescriptor(string sqlFunctionName, int implicitArgumentIndex)
        {
            _sqlFunctionName = sqlFunctionName;
            _implicitArgumentIndex = implicitArgumentIndex;
        }

        /// <summary>
        /// Gets the value of the SQL function name.
        /// </summary>
        internal string SqlFunctionName { get { return _sqlFunctionName; } }

        /// <summary>
        /// Gets the value of the implicit argument index.
        /// </summary>
        internal int ImplicitArgumentIndex { get { return _implicitArgumentIndex; } }

        /// <summary>
        /// Retrieves the registered <see cref="ServerFunctionDescriptor"/> for the provided method. 
        /// </summary>
        /// <param name="clrMethod"></param>
        /// <returns></returns>
        internal static ServerFunctionDescriptor GetServerFunction(MethodInfo clrMethod)
        {
            return _registeredDescriptors[clrMethod];
        }
    }
}
