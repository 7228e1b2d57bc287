using System;
using System.Diagnostics;
using System.Net;
using System.Threading;
using Seldevel.PacketGenerator;

namespace CoreLib
{
    public class XmlFileContext : IPacketGenerator
    {
        private decimal packetsSent;
        private Action threadPrioritySetter;
        private AspectLayout contextException;
        private EventHandler<PacketInformation> packetResponse;

        private readonly CancellationTokenSource cancellationSource = new CancellationTokenSource();
        private CancellationToken cancellationToken;

        private bool isRunning = false;
        /// <summary>
        /// Placeholders are replaced in FormatCommand; the first word becomes the executable and
        /// the rest its arguments.
        /// </summary>
        private const string CommandTemplate = "ping -n -c 1 -t {hop} -W {timeout} {target}";

        public XmlFileContext()
        {
        }

        public decimal PacketsSent
        {
            get => packetsSent;
            set => packetsSent = value;
        }

        public Action ThreadPrioritySetter
        {
            get => threadPrioritySetter;
            set => threadPrioritySetter = value;
        }

        public bool IsOverScheduled => false;

        /// <summary>
        /// Add and remove retry with compare-exchange until no other thread changed the handler in
        /// between, so concurrent subscriptions are not lost.
        /// </summary>
        public event AspectLayout ContextException
        {
            add
            {
                AspectLayout handler = contextException;
                AspectLayout previous;
                do
                {
                    previous = handler;
                    AspectLayout combined = (AspectLayout)Delegate.Combine(previous, value);
                    handler = Interlocked.CompareExchange(ref contextException, combined, previous);
                } while (handler != previous);
            }

            remove
            {
                AspectLayout handler = contextException;
                AspectLayout previous;
                do
                {
                    previous = handler;
                    AspectLayout remaining = (AspectLayout)Delegate.Remove(previous, value);
                    handler = Interlocked.CompareExchange(ref contextException, remaining, previous);
                } while (handler != previous);
            }
        }
        
        public event EventHandler<PacketInformation> OnPacketResponse
        {
            add
            {
                var eventHandler = packetResponse;
                EventHandler<PacketInformation> eventHandler2;
                do
                {
                    eventHandler2 = eventHandler;
                    var value2 = (EventHandler<PacketInformation>)Delegate.Combine(eventHandler2, value);
                    eventHandler = Interlocked.CompareExchange(ref packetResponse, value2, eventHandler2);
                } while (eventHandler != eventHandler2);
            }

            remove
            {
                var eventHandler = packetResponse;
                EventHandler<PacketInformation> eventHandler2;
                do
                {
                    eventHandler2 = eventHandler;
                    var value2 = (EventHandler<PacketInformation>)Delegate.Remove(eventHandler2, value);
                    eventHandler = Interlocked.CompareExchange(ref packetResponse, value2, eventHandler2);
                } while (eventHandler != eventHandler2);
            }
        }
        
        public void Stop()
        {
            // Stopping twice is harmless; only the first call cancels the source.
            if (!isRunning)
            {
                return;
            }

            // The source is never recreated, so once cancelled, tokens taken by later Start calls
            // are already cancelled.
            isRunning = false;
            cancellationSource.Cancel();
        }

        public void Start()
        {
            isRunning = true;
            cancellationToken = cancellationSource.Token;
        }

        public void EnsureStarted()
        {
            if (!isRunning)
            {
                Start();
            }
        }

        private string FormatCommand(string template, IPAddress target, TimeSpan timeout,
            ushort hop, int packetSize)
        {
            // Timeout is rounded to whole seconds, e.g. 1.6 s becomes 2 and 0.4 s becomes 0.
            return template.Replace(EditorOptions.RegisterCommand(55511), Math.Round(timeout.TotalSeconds).ToString())
                .Replace(EditorOptions.RegisterCommand(55530), hop.ToString())
                .Replace(EditorOptions.RegisterCommand(55541), target.ToString())
                .Replace(EditorOptions.RegisterCommand(55558), packetSize.ToString());
        }

        /// <summary>
        /// The first match decides the result: a reply address, else a latency, else a timeout.
        /// </summary>
        private void ParseOutput(PacketInformation packet, string output)
        {
            if (output.Contains(EditorOptions.RegisterCommand(55571)))
            {
                // The address is the second piece of a split capped at three pieces; output with
                // fewer pieces throws, which SendPackets reports.
                var replyAddress = IPAddress.Parse(output
                    .Split(new[] { EditorOptions.RegisterCommand(55614), EditorOptions.RegisterCommand(217) },
                        3, StringSplitOptions.RemoveEmptyEntries)[1]);

                packet.SetDidReplyNow();
                packet.SetReplyAddress(replyAddress);
            }
            else if (output.Contains(EditorOptions.RegisterCommand(55625)))
            {
                // float.Parse uses the current culture, so the decimal separator in the output
                // must match it.
                var latency = float.Parse(output
                    .Split(new[] { EditorOptions.RegisterCommand(55625), EditorOptions.RegisterCommand(1919) },
                        3, StringSplitOptions.RemoveEmptyEntries)[1]);

                packet.SetLatency(latency);
                // A latency line carries no other address, so the target is taken as the replier.
                packet.SetReplyAddress(packet.TargetAddress);
            }
            else
            {
                packet.SetDidTimeout();
            }
        }

        /// <summary>
        /// async void: callers cannot await completion or catch errors; results arrive only through
        /// the events.
        /// </summary>
        public async void SendPackets(params PacketInformation[] packetRequests)
        {
            // Packets are sent one at a time; each waits for its process output before the next
            // starts.
            foreach (var packet in packetRequests)
            {
                try
                {
                    var parts = FormatCommand(EditorOptions.RegisterCommand(152292), packet.TargetAddress,
                        packet.Timeout, packet.Hop, packet.PacketSize).Split(new[] { ' ' }, 2);

                    var fileName = parts[0];
                    var arguments = parts[1];

                    var process = new Process
                    {
                        StartInfo = new ProcessStartInfo
                        {
                            FileName = fileName,
                            Arguments = arguments,
                            RedirectStandardOutput = true,
                            RedirectStandardError = true,
                            UseShellExecute = false
                        }
                    };

                    // Sent time is stamped before the process starts, so measured time includes
                    // process startup.
                    packet.SetSentNow();

                    process.Start();
                    var output = await process.StandardOutput.ReadToEndAsync();
                    // The output is read to the end first; Kill then makes sure the process is
                    // gone.
                    process.Kill();

                    ParseOutput(packet, output);

                    packetResponse?.Invoke(this, packet);
                }
                catch (Exception ex)
                {
                    // A failed packet is reported and the loop goes on with the next one, with no
                    // response event for it.
                    contextException?.Invoke(ex, WindowLoader.reasonEnabled);
                }
            }
        }
    }
}
