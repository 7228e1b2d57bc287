namespace CoreLib
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Net.Sockets;
    using Seldevel.ViewModel;

    /// <summary>
    /// Read-only wrapper over the given list; changes to that list still show through.
    /// </summary>
    public class BuilderList : ReadOnlyCollection<ColumnDisplayState>
    {
        public BuilderList(IList<Seldevel.ViewModel.ColumnDisplayState> states)
            : base(states)
        {}
    }
}

namespace CoreLib
{
    using System;
    using System.Net.Sockets;

    /// <summary>
    /// Exception type that can carry the socket error that caused it.
    /// </summary>
    public class AssemblyCollection : Exception
    {
        public AssemblyCollection(string message)
            : base(message)
        {}

        public AssemblyCollection(string message, SocketException innerException)
            : base(message, innerException)
        {}
    }
}
