/*
 * Remoting contract carrying a version string and file bytes, tagged as members 1 and 2.
 */
using Remoting;
using System;

namespace CoreLib
{
    [Contract (1)]
    public interface ToolboxQueue
    {
        [Member(1)]
        string Version { get; set; }
        [Member(2)]
        byte[] FileBytes { get; set; }
    }
}
