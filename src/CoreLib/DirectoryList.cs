/*
 * Parses a serialized bundle of key=value text and exposes typed properties read from it.
 * SearchProcess makes a new instance and calls ReduceControl. ReduceControl loads the outer lines
 * into ini, base64-decodes two of those entries into a payload and a signature, and checks them
 * against machineId. It then loads the payload's own lines into keyValues and converts selected
 * entries to properties. SelectEmulator has to run before any JoinCondition call, because it sets
 * the shared dateOffset that every parsed date receives. Several boolean properties compare stored
 * dates with DateTime.UtcNow through ResourceTable.RegisterCommand.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Globalization;
using Utils;
using Seldevel.Licensing;

namespace CoreLib
{
    public class DirectoryList
    {
        public DirectoryList()
        {
            // Both dictionaries ignore case, so keys that differ only in case share one entry.
            keyValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            ini = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Dictionary of keys and values
        /// </summary>
        private Dictionary<string, string> keyValues, ini;

        public DateTime Expiration { get; private set; }
        public Version Version { get; private set; }
        public string BuildVersion { get; private set; }
        public string MachineSpecificID { get; private set; }
        public string[] Purchases { get; private set; }
        public bool ValidSignature { get; private set; }
        public DateTime RequestIssuedTime { get; private set; }
        public DateTime MaintenanceExpiration { get; private set; }
        public LicenseStatusMode Edition { get; private set; }
        public int LicenseCount { get; private set; }
        public bool KeyOK { get; private set; }
        public int KeyOkValue { get; private set; }
        public string LicenseKey { get; private set; }
        public string[] Groups { get; private set; }
        public string Email { get; private set; }
        public string[] Flags { get; private set; }
        public string Message { get; private set; }
        public string MaintenanceMessage { get; private set; }
        public Uri MaintenanceUrl { get; private set; }
        public string OriginalSerializedBundle { get; private set; }
        public DateTime? StopDate { get; private set; }
        public bool IsSubscription { get; private set; }
        public DateTime SubRenew { get; private set; }
        public DateTime SubTerm { get; private set; }


        public SubscriptionStatus SubscriptionStatus { get; private set; }


        public bool Overuse { get; private set; }
        public string OveruseMessage { get; private set; }
        public string OveruseOverride { get; private set; }
        public bool CloudConnectEnabled { get; private set; }
        public bool CanOveruseOverride { get; private set; }
        public string SessionID { get; private set; }
        public float? SessionTimeoutMinutes { get; private set; }
        public bool PrivacyMode { get; private set; }
        public bool FreshFromServer { get; private set; }

        /// <summary>
        /// Set by SelectEmulator. It stays TimeSpan.Zero when the offset key is absent or not an
        /// integer.
        /// </summary>
        TimeSpan dateOffset;

        /// <summary>
        /// Formats each keyValues entry with GroupManager.RegisterCommand (key, a fixed middle
        /// string, value) and joins them with a fixed separator in dictionary enumeration order. An
        /// empty dictionary gives an empty string.
        /// </summary>
        public string RegisterCommand()
        {
            string separator = EditorOptions.RegisterCommand(214);
            return string.Join(separator,
                keyValues.Select(kvp => GroupManager.RegisterCommand(kvp.Key, EditorOptions.RegisterCommand(3613), kvp.Value)).ToArray());
        }


        public void IncreaseConnection()
        {
            // Overwrites any SessionID parsed from the payload with the shared
            // WindowLoader.reasonEnabled value.
            SessionID = WindowLoader.reasonEnabled;
        }


        /// <summary>
        /// Reads the payload dictionary. A missing key returns an empty string rather than null, so
        /// callers cannot tell a missing key from an empty value.
        /// </summary>
        public string QuoteForm(string key)
        {
            string value;
            if (keyValues.TryGetValue(key, out value))
                return value;
            return "";
        }

        /// <summary>
        /// Same lookup as QuoteForm, but against the outer ini entries.
        /// </summary>
        public string ShowIcon(string key)
        {
            string value;
            if (ini.TryGetValue(key, out value))
                return value;
            return "";
        }

        public void InsertToolbar(string key, string value)
        {
            // Overwrites any existing entry. The next ReduceControl clears ini, so values added
            // here are lost then.
            ini[key] = value;
        }

        public bool SearchStore
        {
            get
            {
                // With no StopDate this returns false without calling the comparison.
                return StopDate.HasValue && ResourceTable.RegisterCommand(StopDate.Value, DateTime.UtcNow);
            }
        }

        public bool SaveFunction
        {
            get { return ResourceTable.RegisterCommand(SubTerm, DateTime.UtcNow); }
        }

        public bool DisconnectCondition
        {
            get
            {
                // Active and Failed subscriptions compare SubTerm, and every other status compares
                // SubRenew. Both dates stay DateTime.MinValue on a fresh instance when the bundle
                // lacks them.
                if (SubscriptionStatus == Seldevel.Licensing.SubscriptionStatus.Active || SubscriptionStatus == Seldevel.Licensing.SubscriptionStatus.Failed)
                {
                    return ResourceTable.RegisterCommand(SubTerm, DateTime.UtcNow);
                }
                else
                {
                    return ResourceTable.RegisterCommand(SubRenew, DateTime.UtcNow);
                }
            }
        }

        public bool CloneStream { get { return ResourceTable.RegisterCommand(this.Expiration, DateTime.UtcNow); } }
        /// <summary>
        /// True when MaintenanceMessage is null or empty.
        /// </summary>
        public bool ProcessResource { get { return string.IsNullOrEmpty(this.MaintenanceMessage); } }

        public bool ReplaceNode(DateTime utc)
        {
            if (utc.Kind != DateTimeKind.Utc)
            {
                // ToUniversalTime treats Unspecified kind as local time, so Unspecified and Local
                // inputs are both shifted.
                utc = utc.ToUniversalTime();
            }
            return ResourceTable.RegisterCommand(this.MaintenanceExpiration, utc);
        }

        public void ReduceControl(string serializedBundle, string machineId, bool allowMissingExpiration)
        {
            // Keeps the bundle exactly as received, before the replacements below.
            OriginalSerializedBundle = serializedBundle;
            // Two replacements map onto one common string before the split on '\n'.
            string serializedContent = serializedBundle.Replace(EditorOptions.RegisterCommand(165), EditorOptions.RegisterCommand(346)).Replace(EditorOptions.RegisterCommand(170), EditorOptions.RegisterCommand(346));
            string[] bundleLines = serializedContent.Split(new char[] { '\n' });
            // Clearing lets the same instance be reparsed. Properties whose keys are missing in
            // the new bundle keep their earlier values, because none are reset here except
            // Edition.
            this.ini.Clear();
            this.keyValues.Clear();

            foreach (var iniLine in bundleLines)
            {
                // The count of 2 keeps later '=' in the value: "a=b=c" gives key "a" and value
                // "b=c". Lines without '=' are skipped, and a repeated key keeps the last value.
                string[] parts = iniLine.Split(new char[] { '=' }, 2);
                if (parts.Length == 2)
                {
                    this.ini[parts[0]] = parts[1];
                }
            }
            // Both entries must exist. Otherwise keyValues stays empty and ValidSignature keeps
            // its previous value (false on a new instance).
            if(this.ini.ContainsKey(EditorOptions.RegisterCommand(63666)) && this.ini.ContainsKey(EditorOptions.RegisterCommand(63673)))
            {
                // FromBase64String throws FormatException for invalid base64.
                var license = Convert.FromBase64String(this.ini[EditorOptions.RegisterCommand(63666)]);
                var licenseData = Encoding.UTF8.GetString(license);
                var signature = Convert.FromBase64String(this.ini[EditorOptions.RegisterCommand(63673)]);

                // The check runs over the raw decoded payload bytes, not over licenseData.
                ValidSignature = Utils.ComponentInfoSelectionType.QuoteForm(license, signature, machineId);

                foreach (var keyValue in licenseData.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] parts = keyValue.Split(new char[] { '=' }, 2);
                    // With empty entries removed, every line yields at least one part. A line
                    // without '=' becomes a key with an empty value. Add throws ArgumentException
                    // on a repeated key, ignoring case, and only values are trimmed.
                    if (parts.Length >= 1)
                    {
                        this.keyValues.Add(parts[0],
                            parts.Length > 1 ? parts[1].Trim() : string.Empty);
                    }
                }
            }

            // Must precede every JoinCondition call below so that each date gets the same offset.
            SelectEmulator(keyValues);

            string value;
            if (keyValues.TryGetValue(EditorOptions.RegisterCommand(63680), out value))
                OveruseMessage = Encoding.Default.GetString(Convert.FromBase64String(value));


            if (keyValues.TryGetValue(EditorOptions.RegisterCommand(63709), out value))
                Expiration = JoinCondition(value);
            else if (allowMissingExpiration)
                Expiration = DateTime.UtcNow.AddYears(20);

            if (keyValues.TryGetValue(EditorOptions.RegisterCommand(63716), out value))
            {
                BuildVersion = value;
                var v = new Version(value);
                Version = new Version(v.Major, v.Minor, v.Revision > 0 ? v.Revision : 0, v.Build > 0 ? v.Build : 0);
            }

            if (keyValues.TryGetValue(EditorOptions.RegisterCommand(63723), out value))
                MachineSpecificID = value;

            if (keyValues.TryGetValue(EditorOptions.RegisterCommand(63730), out value))
                Purchases = value.Split(',');

            if (keyValues.TryGetValue(EditorOptions.RegisterCommand(63749), out value))
                RequestIssuedTime = JoinCondition(value);

            if (keyValues.TryGetValue(EditorOptions.RegisterCommand(63756), out value))
                MaintenanceExpiration = JoinCondition(value);

            if (keyValues.TryGetValue(EditorOptions.RegisterCommand(49670), out value))
                SessionID = value;

            if (keyValues.TryGetValue(EditorOptions.RegisterCommand(63767), out value))
            {
                float flt = 0;
                // Parsed with the current culture. Unparsable text leaves SessionTimeoutMinutes
                // unchanged (null on a new instance).
                if (float.TryParse(value, out flt))
                {
                    SessionTimeoutMinutes = flt;
                }
            }

            // Reset on each call. Any integer is cast, even one that names no LicenseStatusMode
            // member.
            Edition = LicenseStatusMode.Unknown;
            if (keyValues.TryGetValue(EditorOptions.RegisterCommand(63782), out value))
            {
                int i = 0;
                if (int.TryParse(value, out i))
                {
                    Edition = (LicenseStatusMode)i;
                }
            }

            if (keyValues.TryGetValue(EditorOptions.RegisterCommand(63797), out value))
                LicenseCount = int.Parse(value);

            if (keyValues.TryGetValue(EditorOptions.RegisterCommand(63804), out value))
            {
                // KeyOK is an exact, case-sensitive match. KeyOkValue uses int.Parse, so a
                // non-integer value throws here.
                KeyOK = value.Equals(EditorOptions.RegisterCommand(63815));
                KeyOkValue = int.Parse(value);
            }

            if (keyValues.TryGetValue(EditorOptions.RegisterCommand(63818), out value))
                LicenseKey = value;

            if (keyValues.TryGetValue(EditorOptions.RegisterCommand(63825), out value))
                Groups = value.Split(',');

            if (keyValues.TryGetValue(EditorOptions.RegisterCommand(63838), out value))
                Email = value;

            if (keyValues.TryGetValue(EditorOptions.RegisterCommand(63849), out value))
                Flags = value.Split(',');
            else
                Flags = new string[0];

            if (keyValues.TryGetValue(EditorOptions.RegisterCommand(63860), out value))
                Message = value.Replace(EditorOptions.RegisterCommand(63867), Environment.NewLine).Replace(EditorOptions.RegisterCommand(63872), "");

            if (keyValues.TryGetValue(EditorOptions.RegisterCommand(63877), out value))
                MaintenanceMessage = Encoding.UTF8.GetString(Convert.FromBase64String(value));

            if (keyValues.TryGetValue(EditorOptions.RegisterCommand(63894), out value))
                MaintenanceUrl = new Uri(Encoding.UTF8.GetString(Convert.FromBase64String(value)));

            if (keyValues.TryGetValue(EditorOptions.RegisterCommand(63911), out value))
                StopDate = JoinCondition(value);

            if (keyValues.TryGetValue(EditorOptions.RegisterCommand(63920), out value))
                Overuse = DomainLayout.RegisterCommand(value, EditorOptions.RegisterCommand(63815));

            if (keyValues.TryGetValue(EditorOptions.RegisterCommand(63935), out value))
                if (string.IsNullOrEmpty(OveruseMessage))
                    OveruseMessage = Encoding.UTF8.GetString(Convert.FromBase64String(value));

            if (keyValues.TryGetValue(EditorOptions.RegisterCommand(63966), out value))
            {
                OveruseOverride = value;
                // An override is possible only when the key exists with a non-empty value.
                CanOveruseOverride = !string.IsNullOrEmpty(value);
            }
            else
            {
                OveruseOverride = WindowLoader.reasonEnabled;
                CanOveruseOverride = false;
            }

            if (keyValues.TryGetValue(EditorOptions.RegisterCommand(63999), out value))
                IsSubscription = value.Equals(EditorOptions.RegisterCommand(63815));
            else
                IsSubscription = false;

            // Subscription dates and status are read only here. For non-subscriptions, SubRenew,
            // SubTerm and SubscriptionStatus keep their earlier values.
            if (IsSubscription)
            {
                if (keyValues.TryGetValue(EditorOptions.RegisterCommand(64010), out value))
                    SubRenew = JoinCondition(value);

                if (keyValues.TryGetValue(EditorOptions.RegisterCommand(64027), out value))
                    SubTerm = JoinCondition(value);

                // Terminated is the default when the status key is missing or matches none of the
                // three case-insensitive strings.
                SubscriptionStatus = Seldevel.Licensing.SubscriptionStatus.Terminated;
                if (keyValues.TryGetValue(EditorOptions.RegisterCommand(64042), out value))
                {
                    if (string.Equals(value, EditorOptions.RegisterCommand(64061), StringComparison.OrdinalIgnoreCase))
                        SubscriptionStatus = Seldevel.Licensing.SubscriptionStatus.Active;
                    else if (string.Equals(value, EditorOptions.RegisterCommand(64074), StringComparison.OrdinalIgnoreCase))
                        SubscriptionStatus = Seldevel.Licensing.SubscriptionStatus.Cancelled;
                    else if (string.Equals(value, EditorOptions.RegisterCommand(64093), StringComparison.OrdinalIgnoreCase))
                        SubscriptionStatus = Seldevel.Licensing.SubscriptionStatus.Failed;
                }

            }


            if (Flags.Contains(EditorOptions.RegisterCommand(64106)))
                PrivacyMode = true;

            CloudConnectEnabled = Flags.Contains(EditorOptions.RegisterCommand(64113));
        }



        /// <summary>
        /// A null bundle becomes empty, which produces no ini entries and so no signature check.
        /// FreshFromServer is set after parsing and simply mirrors allowMissingExpiration.
        /// </summary>
        public static DirectoryList SearchProcess(string serializedBundle, string machineId, bool allowMissingExpiration = false)
        {
            if (serializedBundle == null)
            {
                serializedBundle = string.Empty;
            }
            DirectoryList bundle = new DirectoryList();
            bundle.ReduceControl(serializedBundle, machineId, allowMissingExpiration);
            bundle.FreshFromServer = allowMissingExpiration;
            return bundle;
        }

        /// <summary>
        /// Reads the time offset in minutes that is applied to parsed dates
        /// </summary>
        public void SelectEmulator(Dictionary<string, string> values)
        {
            // Reset first so that an offset from an earlier bundle cannot carry over.
            dateOffset = TimeSpan.Zero;
            string value = string.Empty;
            if (values.TryGetValue(EditorOptions.RegisterCommand(64118), out value))
            {
                int ms = 0;
                if (int.TryParse(value, out ms))
                {
                    // The integer counts minutes: "90" gives 1 h 30 min, and "abc" leaves the
                    // offset at zero.
                    dateOffset = TimeSpan.FromMinutes(ms);
                }
            }
        }

        /// <summary>
        /// Parses a datetime string
        /// </summary>
        public DateTime JoinCondition(string d)
        {
            // The exact format uses the invariant culture and throws FormatException on a
            // mismatch. The parsed value and dateOffset then go through
            // EmulatorTable.RegisterCommand.
            var dt = DateTime.ParseExact(d, EditorOptions.RegisterCommand(64125), CultureInfo.InvariantCulture);
            dt = EmulatorTable.RegisterCommand(dt, this.dateOffset);

            // Relabels the ticks as Utc without converting them, so comparisons against
            // DateTime.UtcNow use the same clock.
            return new DateTime(dt.Ticks, DateTimeKind.Utc);
        }
    }
}
