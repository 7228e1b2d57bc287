/*
 * Plain settable data holder implementing INextTraceStartedEventArgs. It carries a trace
 * timestamp, interval, collector ID and trace number, and its constructor sets nothing.
 */
using System;
using Remoting;
using Seldevel.Model;

namespace CoreLib
{
    [ConstructClass(ConstructType.Class)]
    public class AspectToken: INextTraceStartedEventArgs
    {
        public AspectToken()
        {           
        }

        public DateTime TraceDatime { get; set; }

        public TimeSpan TraceInterval { get; set; }

        public string CollectorID { get; set; }

        public int TraceNumber { get; set; }
    }
}
