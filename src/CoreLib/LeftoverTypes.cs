namespace CoreLib
{
    // Types that only null-holders, proxies and fields that nothing reads name; no member of them
    // is used.
    public class Icon
    {
    }

    public class ServerToken
    {
    }

    public class PluginSerializer
    {
    }

    public class AspectSite
    {
    }

    public class PageEventArgs
    {
    }

    public class AddinService
    {
    }
}

namespace MetaUI
{
    public class ScriptException : System.Exception
    {
    }
}

namespace Seldevel.ViewModel
{
    /// <summary>
    /// A window's position as the workspace keeps it; no member is read.
    /// </summary>
    public struct SeldevelRect
    {
    }
}

namespace Seldevel.Controller
{
    /// <summary>
    /// What the client receives when an alert action runs on its side (DomainInvoker's event).
    /// </summary>
    public class ClientActionBundle
    {
    }
}
