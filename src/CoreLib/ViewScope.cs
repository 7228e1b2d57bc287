/*
 * Holds one assembly-wide static Jint JsValue, null until some code assigns it.
 */
using Jint.Native;
using System.Net.NetworkInformation;

namespace CoreLib
{
    internal sealed class ViewScope
    {
        internal static JsValue reasonEnabled;
    }
}
