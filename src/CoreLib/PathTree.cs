/*
 * Holds one static TemplateVariableNode enumerator whose position is shared by every caller.
 */
using static Seldevel.Alerts.Actions.SendEmail;
using System.Collections.Generic;

namespace CoreLib
{
    internal sealed class PathTree
    {
        internal static IEnumerator<TemplateVariableNode> reasonEnabled;
    }
}
