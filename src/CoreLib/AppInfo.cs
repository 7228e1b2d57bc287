/*
 * Parses free-form connection text or a query-string Uri into a QueueStream and renders it back
 * out as display text, a one-line form or a Uri. The string parser normalises the text, peels off
 * an optional family-prefix directive and a trailing alias, then decides between a literal IP
 * address and a hostname. Each rejection is raised as an AspectStream that carries a fixed title.
 * SearchStore and SaveFunction(Uri) read and write the same query keys, so each is the other's
 * counterpart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace CoreLib
{
    /// <summary>
    /// Simple Exception abstraction that carries a title alongside its message.
    /// </summary>
    public class AspectStream : Exception
    {
        public string Title { get; private set; }

        public AspectStream(string Title, string Message) : base(Message)
        {
            this.Title = Title;
        }
    }

    /// <summary>
    /// Holds one connection target as either an IPAddress or a Hostname, never both: the string
    /// parser sets the unused one to String.Empty or IPAddress.None.
    /// </summary>
    public class QueueStream
    {
        private const string ipv4 = "ipv4:";
        private const string ipv6 = "ipv6:";

        private string hostname;
        private ComponentLoader ipDirective;
        private IPAddress ipAddress;
        private string alias;
        private string unparsed;


        public QueueStream() { }

        /// <summary>
        /// Uses the same two strings that SaveFunction(string) tests as prefixes, chosen by whether
        /// the directive is previousAddress.
        /// </summary>
        public string RegisterCommand => this.IPDirective == ComponentLoader.previousAddress ? EditorOptions.RegisterCommand(79205) : EditorOptions.RegisterCommand(79194);

        /// <summary>
        /// Display precedence is Alias, then Hostname, then the address text, so an aliased entry
        /// never shows its address.
        /// </summary>
        public string IncreaseConnection => !String.IsNullOrWhiteSpace(this.Alias) ? this.Alias
                                        : !String.IsNullOrWhiteSpace(this.Hostname) ? this.Hostname
                                        : this.IPAddress.ToString();


        /// <summary>
        /// An address other than None wins, with Alias joined on through GroupManager; otherwise
        /// the Hostname is used, wrapped with the directive string only when a directive was
        /// parsed.
        /// </summary>
        public string QuoteForm
        {
            get
            {
                var result = String.Empty;

                // Mostly priortize .IPAddress, but include .Alias if it's set
                if (this.IPAddress != null && !this.IPAddress.Equals(IPAddress.None))
                {
                    result = this.IPAddress.ToString();

                    if (!String.IsNullOrEmpty(this.Alias))
                        result = GroupManager.RegisterCommand(result, EditorOptions.RegisterCommand(1743), this.Alias);
                }
                else
                    result = this.IPDirective != ComponentLoader.None ? BitmapQueue.RegisterCommand(this.IPDirective == ComponentLoader.previousAddress ? EditorOptions.RegisterCommand(79205) : EditorOptions.RegisterCommand(79194), this.Hostname) : this.Hostname;

                return result;
            }
        }


        public string Hostname { get => this.hostname; private set => this.hostname = value; }    // hostname or FQDN

        public ComponentLoader IPDirective { get => this.ipDirective; private set => this.ipDirective = value; }

        /// <summary>
        /// Maps the directive to an address family: previousAddress gives InterNetwork, dataMap
        /// gives InterNetworkV6, anything else gives Unspecified.
        /// </summary>
        public AddressFamily ShowIcon => this.IPDirective == ComponentLoader.previousAddress ? AddressFamily.InterNetwork : this.IPDirective == ComponentLoader.dataMap ? AddressFamily.InterNetworkV6 : AddressFamily.Unspecified;

        public string InsertToolbar => this.IPDirective == ComponentLoader.previousAddress ? EditorOptions.RegisterCommand(56761) : EditorOptions.RegisterCommand(56752);

        /// <summary>
        /// Writes either the address key plus an optional alias key, or the hostname key plus an
        /// optional directive key; SaveFunction(Uri) reads the same keys back.
        /// </summary>
        public Uri SearchStore
        {
            get
            {
                var qs = new System.Collections.Specialized.NameValueCollection();

                if (!this.IPAddress.Equals(IPAddress.None))
                {
                    qs.Add(EditorOptions.RegisterCommand(79216), this.IPAddress.ToString());

                    if (!string.IsNullOrEmpty(Alias))
                        qs.Add(EditorOptions.RegisterCommand(79221), Alias);
                }
                else
                {
                    qs.Add(EditorOptions.RegisterCommand(79232), Hostname);

                    if (IPDirective != ComponentLoader.None)
                        qs.Add(EditorOptions.RegisterCommand(79249), IPDirective == ComponentLoader.previousAddress ? EditorOptions.RegisterCommand(79279) : EditorOptions.RegisterCommand(79274));
                }

                return new Uri(BitmapQueue.RegisterCommand(EditorOptions.RegisterCommand(79284), OutlineQueue.IncreaseConnection(qs)));
            }
        }

        public IPAddress IPAddress { get => this.ipAddress; set => this.ipAddress = value; }

        public string Alias { get => this.alias; private set => this.alias = value; }

        public string Unparsed { get => this.unparsed; set => this.unparsed = value; }

        /// <summary>
        /// Rebuilds a QueueStream from a query string: a missing hostname becomes String.Empty, an
        /// address that does not parse becomes IPAddress.None, and a missing alias stays null.
        /// </summary>
        public static QueueStream SaveFunction(Uri uri)
        {
            var cs = new QueueStream();
            var qs = OutlineQueue.RegisterCommand(uri.Query);

            cs.Hostname = qs[EditorOptions.RegisterCommand(79232)] ?? String.Empty;
            cs.IPAddress = IPAddress.TryParse(qs[EditorOptions.RegisterCommand(79216)], out var parsedAddress) ? parsedAddress : IPAddress.None;
            var ipStr = qs[EditorOptions.RegisterCommand(79249)];

            // The directive value is lowercased before comparison, so either case is matched; an
            // unrecognised value leaves IPDirective at its default.
            if (ipStr != null)
            {
                ipStr = ipStr.ToLowerInvariant();

                if (ipStr.Equals(EditorOptions.RegisterCommand(79279)))
                    cs.IPDirective = ComponentLoader.previousAddress;
                else if (ipStr.Equals(EditorOptions.RegisterCommand(79274)))
                    cs.IPDirective = ComponentLoader.dataMap;
            }

            cs.Alias = qs[EditorOptions.RegisterCommand(79221)];

            return cs;
        }

        /// <summary>
        /// Never lets an AspectStream escape: a failed parse returns a placeholder whose Alias and
        /// Hostname share one fixed string and whose address is None.
        /// </summary>
        public static QueueStream DisconnectCondition(string text)
        {
            try
            {
                return QueueStream.SaveFunction(text, false);
            }
            catch (AspectStream) { return new QueueStream { Alias = EditorOptions.RegisterCommand(79329), Hostname = EditorOptions.RegisterCommand(79329), IPAddress = IPAddress.None }; }
        }

        public static QueueStream SaveFunction(string text, bool raiseOnError = false)
        {
            var cs = new QueueStream();

            // Unparsed keeps the caller's exact text, before any trimming or rewriting below.
            cs.Unparsed = text;
            
            // Only leading and trailing backslashes are trimmed here, so one left in the middle
            // reaches the rejection two steps later.
            if (text.Contains('\\'))
                text = text.Trim('\\');

            if (String.IsNullOrWhiteSpace(text))
                throw new AspectStream(EditorOptions.RegisterCommand(79346), EditorOptions.RegisterCommand(79361));

            if (text.Contains('\\'))
                throw new AspectStream(EditorOptions.RegisterCommand(79346), EditorOptions.RegisterCommand(79424));

            var parsable = text;

            // Splitting on an empty separator array splits on any whitespace, and
            // RemoveEmptyEntries drops the gaps, so runs of whitespace collapse into single
            // separators.
            parsable = String.Join(EditorOptions.RegisterCommand(1743), parsable.Split(new char[0], StringSplitOptions.RemoveEmptyEntries)); // Replace multiple spaces

            if (parsable.ToLowerInvariant().StartsWith(EditorOptions.RegisterCommand(79205)))
            {
                // Drops the first five characters, then trims what follows, leaving the host part.
                parsable = parsable.Remove(0, 5).Trim();

                cs.IPDirective = ComponentLoader.previousAddress;
            }
            else if (parsable.ToLowerInvariant().StartsWith(EditorOptions.RegisterCommand(79194)))
            {
                parsable = parsable.Remove(0, 5).Trim();

                cs.IPDirective = ComponentLoader.dataMap;
            }

            cs.Alias = "";

            // A space splits the text into host and alias at the first space only; for example
            // "host my box" gives host "host" and Alias "my box".
            if (parsable.Count(c => c.Equals(' ')) > 0)
            {
                var split = parsable.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);

                parsable = split[0].Trim();
                cs.Alias = split[1].Trim();
            }
            
            // Only the segment after the first '@' is kept, so "user@host" gives "host" and
            // "a@b@c" gives "b".
            if (parsable.Contains('@')) // Discard the section of a string before @
                parsable = parsable.Split('@').ElementAt(1).Trim();

            if (!Uri.TryCreate(parsable, UriKind.RelativeOrAbsolute, out var uri))
                throw new AspectStream(EditorOptions.RegisterCommand(79346), String.Format(EditorOptions.RegisterCommand(79455), parsable));

            // An absolute Uri contributes only its Host, so a scheme, port or path is dropped;
            // relative text is kept as typed.
            var hostName = uri.IsAbsoluteUri ? uri.Host : uri.OriginalString;

            if (!String.IsNullOrWhiteSpace(hostName))
                parsable = hostName;

            if
                (IPAddress.TryParse(parsable, out var ipAddr))
            {
                // The unspecified and broadcast-style sentinels of either family are rejected,
                // since IPAddress.None also marks "no address" in this class.
                if 
                    ((ipAddr.AddressFamily == AddressFamily.InterNetwork && (ipAddr.Equals(IPAddress.Any) || ipAddr.Equals(IPAddress.None)))
                || (ipAddr.AddressFamily == AddressFamily.InterNetworkV6 && (ipAddr.Equals(IPAddress.IPv6Any) || ipAddr.Equals(IPAddress.IPv6None))))
                {
                    throw new AspectStream(EditorOptions.RegisterCommand(79346), EditorOptions.RegisterCommand(79538));
                }

                cs.IPAddress = ipAddr;
                cs.Hostname = String.Empty;

                // A family directive is only accepted together with a hostname; pairing it with a
                // literal address throws, naming the directive through the RegisterCommand
                // property.
                if (cs.IPDirective != ComponentLoader.None)
                    throw new AspectStream(EditorOptions.RegisterCommand(79346), String.Format(EditorOptions.RegisterCommand(79607), cs.RegisterCommand));
            }
            else
            {
                cs.Hostname = parsable.Trim('\\');
                cs.IPAddress = IPAddress.None;
            }

            return cs;
        }
    }
}
