/*
 * Predicate callback returning true or false for a host and collector ID.
 */
using Seldevel.Model;

namespace CoreLib
{
    public delegate bool TemplateContext(IHost host, string collectorID);
}
