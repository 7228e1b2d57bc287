/*
 * Callback taking an inter-hop delay, a start-trace flag and a forced-pause threshold time.
 */
using System;

namespace CoreLib
{
    public delegate void PageStream(TimeSpan interhopDelay, bool isStartTrace, DateTime forcePausedTreshold);
}
