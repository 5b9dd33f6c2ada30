namespace Zebra.Sdk.Comm.Internal
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;

    /// <summary>
    /// Builds a connection from a description by trying each registered connection class's (ConnectionInfo)
    /// constructor in the order added; NotMyConnectionDataException means "try the next one".
    /// </summary>
    internal static class ConnectionBuilderInternal
    {
        private static readonly List<Type> connectionClasses = new List<Type>();

        /// <summary>
        /// The argument must be a Type, or the cast throws InvalidCastException; a type already
        /// listed is not added twice.
        /// </summary>
        public static void AddConnectionType(object c)
        {
            lock (connectionClasses)
            {
                if (!connectionClasses.Contains((Type)c))
                {
                    connectionClasses.Add((Type)c);
                }
            }
        }

        public static Connection Build(string descriptionString)
        {
            var info = new ConnectionInfo(descriptionString);
            Type[] classes;
            lock (connectionClasses)
            {
                // Constructors run on a snapshot outside the lock, so a slow one does not hold up
                // AddConnectionType.
                classes = connectionClasses.ToArray();
            }
            foreach (var type in classes)
            {
                // Non-public constructors count, since the description constructors are protected;
                // types lacking one are skipped.
                var ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, new[] { typeof(ConnectionInfo) });
                if (ctor == null)
                {
                    continue;
                }
                try
                {
                    // DoNotWrapExceptions lets NotMyConnectionDataException arrive unwrapped for
                    // the catch; any other exception ends the search.
                    return (Connection)ctor.Invoke(BindingFlags.DoNotWrapExceptions, null, new object[] { info }, null);
                }
                catch (NotMyConnectionDataException)
                {
                }
            }
            throw new ConnectionException("No connection type understands " + descriptionString);
        }
    }
}
