/*
 * Defines a void callback receiving ISettingsChangedEventArgs; handlers get every change detail
 * through that single argument and cannot return a result.
 */
using Seldevel.Model;
using Jint;
using Jint.Native;
using Jint.Native.Date;
using Jint.Native.Function;
using Jint.Native.Global;
using Jint.Native.Json;
using Jint.Native.Math;
using Jint.Native.Object;
using Jint.Runtime;
using Jint.Runtime.Debugger;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using Utils;

namespace CoreLib
{
    public delegate void SettingsChangedEventHandler(ISettingsChangedEventArgs args);
}
