/*
 * Interface exposing a JSEngine of type ActivatorProvider and a LiteHtml container, plus two void
 * methods.
 */
using Seldevel.Model;
using AngleSharp.Dom.Events;

namespace CoreLib
{
    public interface PartitionHelper
    {
        void RegisterCommand(string reasonEnabled);
        ActivatorProvider JSEngine { get; }
        LiteHtmlSharp.Container LiteHtmlContainer { get; }
        void IncreaseConnection();
    }
}
