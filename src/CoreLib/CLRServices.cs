/*
 * ConfigEventArgs keeps a time window as a start, an end and the period between them, recomputing
 * one bound from the other whenever it is set. ProjectType converts the Stopwatch timestamp into
 * 100-nanosecond ticks.
 */
using System;
using System.Diagnostics;

namespace CoreLib
{
    [Remoting.ConstructClass(Remoting.ConstructType.Serializable)]
    public class ConfigEventArgs : Seldevel.Common.ITemporalRange, IEquatable<ConfigEventArgs>
    {
        TimeSpan period = TimeSpan.Zero;   
        DateTime start = DateTime.MinValue;	
        DateTime end = DateTime.MinValue;    

        public ConfigEventArgs() { }

        public ConfigEventArgs(DateTime StartDatime, TimeSpan Period, bool IsDate = true)
        {
            this.RegisterCommand(StartDatime, Period, IsDate);
        }

        public TimeSpan Period => period;

            public DateTime StartDatime => start;	

            public DateTime EndDatime => end;

        /// <summary>
        /// With IsDate true the given time becomes the end and the start is derived from it through
        /// EmulatorTable; otherwise it becomes the start and the end is derived through
        /// SolutionInfo.
        /// </summary>
        public void RegisterCommand(DateTime StartDatime, TimeSpan Period, bool IsDate = true)
        {
            this.period = Period;  

            if (IsDate) 
            {
                this.end = StartDatime;       
                this.start = EmulatorTable.RegisterCommand(this.end, Period);
            }
            else
            {
                this.start = StartDatime;
                this.end = SolutionInfo.RegisterCommand(this.start, Period);
            }
        }

        /// <summary>
        /// Both single-argument overloads call the full overload with IsDate true, keeping one of
        /// the stored values and recomputing the start.
        /// </summary>
        public void RegisterCommand(DateTime StartDatime)
        {
            this.RegisterCommand(StartDatime, this.period, true);
        }

        public void RegisterCommand(TimeSpan Period)
        {
            this.RegisterCommand(this.end, Period, true);
        }

        /// <summary>
        /// Builds a window of the same length whose end is the current window's end.
        /// </summary>
        public static ConfigEventArgs IncreaseConnection(ConfigEventArgs tr)
        {
            return new ConfigEventArgs(tr.EndDatime, tr.Period, true);
        }

        public override string ToString()
        {
            return String.Format(EditorOptions.RegisterCommand(79771),
                this.StartDatime.ToString(EditorOptions.RegisterCommand(79838)),
                this.Period.ToString(), this.EndDatime.ToString(EditorOptions.RegisterCommand(79838)));
        }

        /// <summary>
        /// Equality compares only the end and the period; the start is not compared.
        /// </summary>
        public bool Equals(ConfigEventArgs other)
        {
            return object.Equals(this.EndDatime, other.EndDatime) && object.Equals(this.Period, other.Period);
        }
    }

    public static class ProjectType
    {
        /// <summary>
        /// Seconds since the timestamp origin are multiplied by 10,000,000 to get ticks; for
        /// example a Frequency of 10,000,000 with a timestamp of 25,000,000 gives 2.5 s and
        /// 25,000,000 ticks.
        /// </summary>
        public static long RegisterCommand() => (long)((double)Stopwatch.GetTimestamp() / Stopwatch.Frequency * 10000000);     
    }
}
