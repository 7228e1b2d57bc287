/*
 * Holds one assembly-wide static SolutionDictionary value shared by every caller.
 */
using System.Dynamic;
using System.Security.Cryptography;
using AngleSharp.Dom;
using System.Net.NetworkInformation;

namespace CoreLib
{
    internal sealed class ViewEditor
    {
        internal static SolutionDictionary reasonEnabled;
    }
}
