/*
 * Defines a void callback that takes one ISummaryChangedEventArgs argument.
 */
using Seldevel.Model;

namespace CoreLib
{
    public delegate void ServerTable(ISummaryChangedEventArgs args);
}
