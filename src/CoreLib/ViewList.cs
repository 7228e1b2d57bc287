/*
 * Holds one assembly-wide static MetaSetting, null until some code assigns it.
 */
using MetaUI;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reflection.Emit;
using AngleSharp.Dom;

namespace CoreLib
{
    internal sealed class ViewList
    {
        internal static MetaSetting reasonEnabled;
    }
}
