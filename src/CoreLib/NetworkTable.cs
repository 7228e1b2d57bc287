/*
 * Holds one assembly-wide static ControlHtmlElement, null until some code assigns it.
 */
using Seldevel.ScriptedDOMPage;
using Jint;
using System.Dynamic;
using System.Runtime.CompilerServices;

namespace CoreLib
{
    internal sealed class NetworkTable
    {
        internal static ControlHtmlElement reasonEnabled;
    }
}
