/*
 * Holds one static MailKit SmtpClient shared across the assembly.
 */
using MailKit.Net.Smtp;

namespace CoreLib
{
    internal sealed class ToolbarTree
    {
        internal static SmtpClient reasonEnabled;
    }
}
