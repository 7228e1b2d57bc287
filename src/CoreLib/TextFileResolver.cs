using Seldevel.Alerts;
using Seldevel.Model;
using Utils;

namespace CoreLib
{
    /// <summary>
    /// Callback receiving an alert, its action and condition, a state value, a change flag and
    /// trace data.
    /// </summary>
    public delegate void TextFileResolver(Alert alert, AlertAction action, AlertCondition condition, XmlFileLoader state, bool conditionDidChange, ITraceEventArgs traceEventArgs);
}
