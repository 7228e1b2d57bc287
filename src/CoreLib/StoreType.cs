/*
 * Holds a record of raw text, an address, a vendor, a holder and an edition, and converts it to
 * and from several text forms. SearchStore builds RawData from an address and vendor, and
 * RegisterCommand splits a colon-separated string into vendor and address. ShowIcon and
 * InsertToolbar cut substrings of RawData around two markers. DisconnectCondition emits base64
 * key/value lines, ReplaceNode emits plain ones, and the static ReduceControl fills a new instance
 * from a dictionary that BookmarkTokenSelectionType.RegisterCommand parses. SaveFunction reads
 * holder and edition from base64 input.
 */
using System;
using System.Text;
using System.Collections.Generic;
using Seldevel.Licensing;

namespace CoreLib
{
    public class StoreType :
        IEquatable<StoreType>
    {
        /// <summary>
        /// Written as the first line of both DisconnectCondition and ReplaceNode output.
        /// </summary>
        const int LicenseVersion = 1;
        public string RawData;
        public string macAddress;
        public string vendor;
        public string LICENSE_Holder;
        public LicenseStatusMode LICENSE_Edition;
        /// <summary>
        /// Reads and writes the same LICENSE_Edition field.
        /// </summary>
        public LicenseStatusMode ale { get { return LICENSE_Edition; } set { LICENSE_Edition = value; } }

        public StoreType()
        {
        }

        public void RegisterCommand(string p)
        {
            // Empty pieces are dropped, so "a::b" yields vendor "a" and address "b". Extra pieces
            // are ignored, and fewer than two leave both fields unchanged.
            string[] split = p.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
            if (split.Length >= 2)
            {
                this.macAddress = split[1];
                this.vendor = split[0];
            }
        }

        public string IncreaseConnection()
        {
            return string.Format(EditorOptions.RegisterCommand(64154), vendor, macAddress);
        }

        public bool QuoteForm
        {
            get
            {
                return !string.IsNullOrEmpty(RawData);
            }
        }

        public string ShowIcon()
        {
            // If the first marker is absent, IndexOf returns -1 and the start becomes 3. A
            // negative length makes Substring throw ArgumentOutOfRangeException, and a null
            // RawData throws NullReferenceException.
            int keyIndex = RawData.IndexOf(EditorOptions.RegisterCommand(64169)) + 4;
            int holderStart = RawData.IndexOf(EditorOptions.RegisterCommand(64178)) - 4;
            return RawData.Substring(keyIndex, holderStart - keyIndex).Replace(EditorOptions.RegisterCommand(346), "");
        }

        public string InsertToolbar()
        {
            // A missing marker gives a start index of 3.
            int holderIndex = RawData.IndexOf(EditorOptions.RegisterCommand(64178)) + 4;
            return RawData.Substring(holderIndex).Replace(EditorOptions.RegisterCommand(346), "");
        }

        public void SearchStore(string macAddress, string vendor)
        {
            // Either value being null or empty replaces RawData with the shared
            // WindowLoader.reasonEnabled value.
            if (string.IsNullOrEmpty(macAddress) || string.IsNullOrEmpty(vendor))
            {
                this.RawData = WindowLoader.reasonEnabled;
            }
            else
            {
                this.RawData = string.Format(EditorOptions.RegisterCommand(64187), macAddress, vendor);
            }
        }

        public void SaveFunction(string p)
        {
            if (string.IsNullOrEmpty(p))
            {
                return;
            }
            // Null or empty input returns early, and invalid base64 throws FormatException.
            byte[] data = Convert.FromBase64String(p);
            Dictionary<string, string> keyValues = Utils.BookmarkTokenSelectionType.RegisterCommand(Encoding.UTF8.GetString(data));
            // When the key is missing, TryGetValue writes null into LICENSE_Holder.
            bool emailOk = keyValues.TryGetValue(EditorOptions.RegisterCommand(63838), out this.LICENSE_Holder);
            if (keyValues.TryGetValue(EditorOptions.RegisterCommand(64220), out var hol))
            {
                // An early return here skips the edition update, but LICENSE_Holder has already
                // been overwritten.
                if (VectorEventArgs.RegisterCommand(this.macAddress ?? "", hol ?? ""))
                {
                    return;
                }
            }

            string editionIdString = string.Empty;
            if (keyValues.TryGetValue(EditorOptions.RegisterCommand(64249), out editionIdString))
            {
                // On a failed parse, Enum.TryParse writes default(LicenseStatusMode) into the
                // field.
                Enum.TryParse(editionIdString, out this.LICENSE_Edition);
            }
        }

        public string DisconnectCondition()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(BitmapQueue.RegisterCommand(EditorOptions.RegisterCommand(64276), LicenseVersion.ToString()));
            sb.AppendLine(BitmapQueue.RegisterCommand(EditorOptions.RegisterCommand(64301), this.LICENSE_Holder));
            sb.AppendLine(BitmapQueue.RegisterCommand(EditorOptions.RegisterCommand(64314), this.LICENSE_Edition.ToString()));
            sb.AppendLine(BitmapQueue.RegisterCommand(EditorOptions.RegisterCommand(64343), this.macAddress));
            // AppendLine ends each line with Environment.NewLine before the UTF-8 and base64
            // encoding.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(sb.ToString()));
        }

        public bool CloneStream
        {
            get
            {
                return !string.IsNullOrEmpty(this.macAddress);
            }
        }

        public StoreType ProcessResource()
        {
            // Builds a new instance from the RawData, vendor, macAddress and LICENSE_Holder
            // fields.
            return new StoreType()
            {
                RawData = this.RawData,
                vendor = this.vendor,
                macAddress = this.macAddress,
                LICENSE_Holder = this.LICENSE_Holder
            };
        }

        public bool Equals(StoreType other)
        {
            // A null other throws NullReferenceException. Strings are compared ordinally with ==.
            if (other.RawData == this.RawData && other.vendor == this.vendor && other.LICENSE_Edition == this.LICENSE_Edition && other.macAddress == this.macAddress && other.LICENSE_Holder == this.LICENSE_Holder)
            {
                return true;
            }
            return false;
        }

        public string ReplaceNode()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(BitmapQueue.RegisterCommand(EditorOptions.RegisterCommand(64276), LicenseVersion.ToString()));
            // The RawData line is written only when RawData is non-null, after a replacement.
            if (this.RawData != null)
            {
                sb.AppendLine(BitmapQueue.RegisterCommand(EditorOptions.RegisterCommand(64374), this.RawData.Replace(EditorOptions.RegisterCommand(346), EditorOptions.RegisterCommand(64399))));
            }
            sb.AppendLine(BitmapQueue.RegisterCommand(EditorOptions.RegisterCommand(64406), this.macAddress));
            sb.AppendLine(BitmapQueue.RegisterCommand(EditorOptions.RegisterCommand(64423), this.vendor));
            sb.AppendLine(BitmapQueue.RegisterCommand(EditorOptions.RegisterCommand(64301), this.LICENSE_Holder));
            sb.AppendLine(BitmapQueue.RegisterCommand(EditorOptions.RegisterCommand(64314), this.LICENSE_Edition.ToString()));

            return sb.ToString();
        }

        public static StoreType ReduceControl(string p)
        {
            Dictionary<string, string> keyValues = Utils.BookmarkTokenSelectionType.RegisterCommand(p);
            StoreType LicInfo = new StoreType();

            // A missing key leaves RawData null, and the reverse replacement runs only when the
            // value exists.
            if (keyValues.TryGetValue(EditorOptions.RegisterCommand(64442), out LicInfo.RawData))
            {
                LicInfo.RawData = LicInfo.RawData.Replace(EditorOptions.RegisterCommand(64399), EditorOptions.RegisterCommand(346));
            }
            // Each missing key stores null in its field. The bool results are not used.
            keyValues.TryGetValue(EditorOptions.RegisterCommand(64465), out LicInfo.macAddress);
            bool markEmail = keyValues.TryGetValue(EditorOptions.RegisterCommand(62399), out LicInfo.vendor);
            bool emailOk = keyValues.TryGetValue(EditorOptions.RegisterCommand(63838), out LicInfo.LICENSE_Holder);

            string editionIdString = string.Empty;
            if (keyValues.TryGetValue(EditorOptions.RegisterCommand(64249), out editionIdString))
            {
                // A failed parse sets the edition to its default value.
                Enum.TryParse(editionIdString, out LicInfo.LICENSE_Edition);
            }

            return LicInfo;
        }
    }
}
