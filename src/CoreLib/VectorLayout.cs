/*
 * Holds one assembly-wide static TemplateConverter value shared by every caller.
 */
using MetaUI;
using System.Collections.Concurrent;

namespace CoreLib
{
    internal sealed class VectorLayout
    {
        internal static TemplateConverter reasonEnabled;
    }
}
