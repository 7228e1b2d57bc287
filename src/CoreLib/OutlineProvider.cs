using System;

namespace CoreLib
{
    /// <summary>
    /// Callback that takes a session ID and returns an Action of PageManager.
    /// </summary>
    public delegate Action<PageManager> OutlineProvider(string sessionId);
}
