using Seldevel.Controller;
using Seldevel.Model;

namespace CoreLib
{
    public delegate void EditorSet(INextTraceStartedEventArgs args);
}
