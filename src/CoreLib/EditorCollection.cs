/*
 * Event arguments for one hop reading of a trace: trace number, host details, hop number, latency
 * and completion flag, all settable.
 */
using System;

namespace CoreLib
{
    public class EditorCollection : EventArgs
    {
        public EditorCollection()
        {            
        }    

        public int TraceNum { get; set; }

        public WindowTable HostInfo { get; set; }

        public byte HopNum { get; set; }

        public float Latency { get; set; }

        public bool TraceComplete { get; set; }
    }
}
