/*
 * Holds one assembly-wide static MailKit ITransferProgress, null until assigned.
 */
using MailKit;

namespace CoreLib
{
    internal sealed class MethodStack
    {
        internal static ITransferProgress reasonEnabled;
    }
}
