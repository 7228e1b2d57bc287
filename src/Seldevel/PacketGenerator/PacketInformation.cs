/*
 * Records one probe packet of a trace. The constructor fixes its send parameters. Later, Set*
 * calls fill in the reply address, send time, timeout deadline, latency and refusal message.
 * Latency also carries the outcome: the timeout, not-participating and ignored setters write
 * LatencyStatCalculator values into it, and the Is* status flags test it again on every read. A
 * SetSent* call must come before the SetDidReply* call that pairs with it, because latency is
 * measured from TimeSent.
 */
using System;
using System.Net;
using System.Net.Sockets;
using CoreLib;

namespace Seldevel.PacketGenerator
{
    public class PacketInformation
    {
        /// <summary>
        /// The value is 255, and a Hop equal to it marks a target probe. The field is static and
        /// writable, so changing it affects IsTargetProbe on every instance.
        /// </summary>
        public static ushort MaxTTL = byte.MaxValue;

        public PacketInformation(string collectorID, DateTime traceDateTime, IPAddress targetAddress, string packetTypeID, ushort hop, int packetSize, TimeSpan timeout, TimeSpan timeToSend, byte tos,
            byte[] cargo,
            bool allowFragmentation, string networkInterface)
        {
            CollectorID = collectorID;
            TargetAddress = targetAddress;
            TraceDateTime = traceDateTime;
            PacketTypeID = packetTypeID;
            Hop = hop;
            PacketSize = packetSize;
            Timeout = timeout;
            TimeToSend = timeToSend;
            ToS = tos;
            Cargo = cargo;
            AllowFragmentation = allowFragmentation;
            NetworkInterface = networkInterface;
            // TraceNumber starts at 0 and is set later through its public setter.
            TraceNumber = 0;
        }

        public string CollectorID { get; private set; }
        public DateTime TraceDateTime { get; private set; }
        public IPAddress TargetAddress { get; private set; }
        public IPAddress ReplyAddress { get; private set; }
        public string PacketTypeID { get; private set; }
        public ushort Hop { get; set; }
        public int PacketSize { get; private set; }
        public byte ToS { get; private set; }
        public byte[] Cargo { get; private set; }
        public long TraceNumber { get; set; }
        public bool AllowFragmentation { get; private set; }
        public TimeSpan Timeout { get; private set; }
        public TimeSpan TimeToSend { get; private set; }
        public float Latency { get; private set; }
        /// <summary>
        /// These four flags are computed from the current Latency each time they are read, so they
        /// change whenever a setter overwrites it.
        /// </summary>
        public bool IsTimeout => LatencyStatCalculator.IncreaseConnection(Latency);
        public bool IsNotParticipating => LatencyStatCalculator.SaveFunction(Latency);
        public bool IsTimeoutOrNotParticipating => LatencyStatCalculator.QuoteForm(Latency);
        public bool IsIgnore => LatencyStatCalculator.ShowIcon(Latency);
        public string RefusedMessage { get; private set; }
        public string NetworkInterface { get; private set; }
        public long TimeSent { get; private set; }
        public IPacketGeneratorSettings GeneratorSettings { get; set; }
        public long TimeoutTimestamp { get; private set; }

        /// <summary>
        /// Both checks read TargetAddress, which throws if it was constructed null.
        /// </summary>
        public bool IsIPv4 => TargetAddress.AddressFamily == AddressFamily.InterNetwork;
        public bool IsIPv6 => TargetAddress.AddressFamily == AddressFamily.InterNetworkV6;

        public void SetDidTimeout()
        {
            ReplyAddress = IPAddress.None;
            Latency = LatencyStatCalculator.avv;
        }

        /// <summary>
        /// This works like SetDidTimeout() but also keeps the message in RefusedMessage.
        /// </summary>
        public void SetDidTimeout(string msg)
        {
            ReplyAddress = IPAddress.None;
            Latency = LatencyStatCalculator.avv;
            RefusedMessage = msg;
        }

        public void SetReplyAddress(IPAddress address)
        {
            ReplyAddress = address;
        }

        public void SetSentNow()
        {
            TimeSent = ProjectType.RegisterCommand();
            // The deadline is the send time plus Timeout in 100-nanosecond ticks, so a 2 s timeout
            // adds 20,000,000.
            TimeoutTimestamp = TimeSent + Timeout.Ticks;
        }

        public void SetSentAtDate(DateTime dt, long stopwatchNowTimestamp)
        {
            TimeSent = dt.Ticks;
            // TimeSent comes from the date's ticks, while the deadline comes from the stopwatch
            // timestamp passed in, so the two fields are taken from different sources.
            TimeoutTimestamp = stopwatchNowTimestamp + Timeout.Ticks;
        }

        public void SetDidReplyNow()
        {
            // This pairs with SetSentNow, because both times come from
            // ProjectType.RegisterCommand(). For example, a difference of 125,000 ticks gives 12.5
            // ms.
            Latency = (float) TimeSpan.FromTicks(ProjectType.RegisterCommand() - TimeSent).TotalMilliseconds;
        }

        public void SetDidReplyAtDate(DateTime dt)
        {
            // This pairs with SetSentAtDate, because TimeSent then holds DateTime ticks.
            Latency = (float) TimeSpan.FromTicks(dt.Ticks - TimeSent).TotalMilliseconds;
        }

        public void SetDidReplyAtTimestamp(long timeReceived)
        {
            // timeReceived must use the same tick unit and clock as TimeSent, or the latency is
            // meaningless.
            Latency = (float) TimeSpan.FromTicks(timeReceived - TimeSent).TotalMilliseconds;
        }

        public void SetLatency(float latency)
        {
            Latency = latency;
        }

        public void MakeTargetProbe()
        {
            Hop = MaxTTL;
        }

        public bool IsTargetProbe => Hop == MaxTTL;
        /// <summary>
        /// This throws NullReferenceException until a setter has assigned ReplyAddress. After a
        /// timeout, not-participating or ignored setter it compares IPAddress.None with the target.
        /// </summary>
        public bool IsTargetIP => ReplyAddress.Equals(TargetAddress);

        /// <summary>
        /// When called without a message, this sets RefusedMessage back to null, clearing any
        /// earlier message.
        /// </summary>
        public void SetNotParticipating(string message = null)
        {
            ReplyAddress = IPAddress.None;
            Latency = LatencyStatCalculator.previousAddress;
            RefusedMessage = message;
        }

        /// <summary>
        /// Unlike the other outcome setters, this one leaves RefusedMessage as it was.
        /// </summary>
        public void SetIgnored()
        {
            ReplyAddress = IPAddress.None;
            Latency = LatencyStatCalculator.lockCache;
        }
    }
}
