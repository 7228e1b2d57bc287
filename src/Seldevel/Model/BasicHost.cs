/*
 * Holds a host's identity (ID, host name, alias and IP address) and the rules for choosing a
 * display name. PreferredName chooses the alias first, then the IP address or the host name.
 * FullDisplayName combines a name with the address through helper calls. ToString and ToText both
 * build on PreferredName.
 */
using System;
using System.Net;

namespace Seldevel.Model
{
    public abstract class BasicHost : IHost
    {
        public const string UnknownHostName = " -------------- ";
        /// <summary>
        /// Starts at -1, so a new host counts as empty under IsEmpty until a positive ID is set;
        /// only 0 counts as the special empty host.
        /// </summary>
        public int HostID { get; set; } = -1;
        private string _alias;
        private string _hostName = string.Empty;

        public BasicHost()
        {
            
        }

        public string HostName
        {
            get { return _hostName; }
            // A null value is stored as an empty string, so HostName is never null.
            set { _hostName = value ?? string.Empty; }
        }

        public virtual string AliasName
        {
            get { return _alias; }
            set { _alias = value; }
        }
        public IPAddress IPAddress { get; set; }

        public string PreferredName
        {
            get
            {
                if (string.IsNullOrWhiteSpace(this.AliasName))
                {
                    // The IP address is used only when the alias is blank, the host name is blank
                    // or passes the helper test, and the address is set and is not IPAddress.None.
                    // Otherwise the host name is returned, which may be empty.
                    if (string.IsNullOrWhiteSpace(this.HostName) || CoreLib.DomainLayout.RegisterCommand(this.HostName, CoreLib.EditorOptions.RegisterCommand(3637)))
                    {
                        if (this.IPAddress != null)
                        {
                            if (!this.IPAddress.Equals(IPAddress.None))
                            {
                                return this.IPAddress.ToString();
                            }
                        }
                    }
                    return this.HostName;
                }
                return this.AliasName;
            }
        }
        /// <summary>
        /// Uses an empty string in place of the address when IPAddress is not set.
        /// </summary>
        public string FullDisplayName
        {
            get
            {
                // Unlike PreferredName, this check uses IsNullOrEmpty, so a whitespace-only alias
                // is still used here.
                if (!string.IsNullOrEmpty(this.AliasName))
                    return CoreLib.FileLoader.RegisterCommand(this.AliasName, CoreLib.EditorOptions.RegisterCommand(3673), this.IPAddress?.ToString() ?? string.Empty, CoreLib.EditorOptions.RegisterCommand(3678));
                else if (!string.IsNullOrEmpty(this.HostName))
                {
                    if (CoreLib.VectorEventArgs.RegisterCommand(this.HostName, CoreLib.EditorOptions.RegisterCommand(3637)))
                        return CoreLib.FileLoader.RegisterCommand(this.HostName, CoreLib.EditorOptions.RegisterCommand(3673), this.IPAddress?.ToString() ?? string.Empty, CoreLib.EditorOptions.RegisterCommand(3678));
                }

                // Reached when both names are empty or the host name fails the helper test.
                return this.IPAddress?.ToString() ?? string.Empty;
            }
        }

        public override string ToString()
        {
            return this.PreferredName;
        }

        public string ToText()
        {
            return string.Format(CoreLib.EditorOptions.RegisterCommand(68459), this.HostID.ToString(), this.ToString());
        }

        public bool IsSpecialEmptyHost => this.HostID == 0;

        public bool IsEmpty()
        {
            return this.HostID <= 0;
        }
    }
}
