/*
 * Returns an int array's length as a UIntPtr by way of uint, giving zero for an empty array.
 */
using System;
using System.Runtime.ConstrainedExecution;
using System.Security.Cryptography;

namespace CoreLib
{
    internal sealed class ActivatorHelper
    {
        internal static UIntPtr RegisterCommand(int[] reasonEnabled)
        {
            return (UIntPtr)(uint)reasonEnabled.Length;
        }
    }
}
