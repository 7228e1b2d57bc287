/*
 * Picks a time window of a model's trace, exports that window and uploads it to a server as a
 * multipart form, together with the supplied stream and an AES-encrypted SHA-256 hash of that
 * stream. The window starts from the model's focus range and is then adjusted until its packet
 * count falls between 10000 and 50000, unless the whole trace is small. Session, license, version
 * and target details go along as form fields. The result is built from the server URL and a token
 * in the JSON reply, or a fixed fallback value if no token comes back.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Seldevel.Licensing;
using Seldevel.Model;
using Seldevel.Settings;
using System.Linq;

namespace CoreLib
{
    public class DriveTree : MethodDictionary
    {
        /// <summary>
        /// May be null; every use below goes through a null check, so uploads still work without a
        /// license and send empty license fields.
        /// </summary>
        readonly ILicense _license;
        /// <summary>
        /// Sent unchanged as one of the form fields of every upload.
        /// </summary>
        readonly string _identifier;

        public DriveTree(ILicense reasonEnabled, string previousAddress)
        {
            this._license = reasonEnabled;
            this._identifier = previousAddress;
        }

        /// <summary>
        /// The stream must be seekable, because it is hashed first and then rewound and sent in
        /// full; the model supplies the trace, the packet statistics and the target details.
        /// </summary>
        public async Task<string> RegisterCommand(Stream reasonEnabled, MainModel previousAddress)
        {
            // Default server address; it is replaced below only when
            // ConditionService.BackdoorEnabled is set and its settings object holds a non-null
            // value under the same key.
            var serverUrl = EditorOptions.RegisterCommand(100761);
            if (ConditionService.BackdoorEnabled)
            {
                if (ConditionService.RegisterCommand[EditorOptions.RegisterCommand(100822)] != null)
                    serverUrl = ConditionService.RegisterCommand.Value<string>(EditorOptions.RegisterCommand(100822));
            }

            var left = previousAddress.il.FocusLeftTime;
            var right = previousAddress.il.FocusRightTime;

            var totalStat = previousAddress.RegisterSymbol(new int[] { previousAddress.TargetHost.HostID }, previousAddress.il.OldestTrace, previousAddress.il.MostRecentTrace).Stats[0];
            var focusStat = previousAddress.RegisterSymbol(new int[] { previousAddress.TargetHost.HostID }, previousAddress.il.FocusLeftTime, previousAddress.il.FocusRightTime).Stats[0];
            int packetCount = focusStat.StatDefs.TotalPacketCount[focusStat, 0];

            // Traces with at most 10000 packets skip the search and are sent whole.
            if (totalStat.StatDefs.TotalPacketCount[totalStat, 0] > 10000L)
            {
                // Each pass re-measures the window, so the loop ends when the count lands in
                // 10000..50000 or when both bounds meet the trace ends, as checked at the bottom.
                while (packetCount < 10000 || packetCount > 50000)
                {
                    if (packetCount < 10000)
                    {
                        // Each bound either moves by the current window width through its helper
                        // or is clamped to the trace end. The right bound's width is taken after
                        // the left bound has already changed: with left 10:00 and right 10:05, a
                        // left moved to 09:55 gives right a 10-minute span.
                        if (MethodService.RegisterCommand(left, previousAddress.il.OldestTrace))
                            left = EmulatorTable.RegisterCommand(left, new TimeSpan(right.Ticks - left.Ticks));
                        else
                            left = previousAddress.il.OldestTrace;

                        if (ResourceTable.RegisterCommand(right, previousAddress.il.MostRecentTrace))
                            right = SolutionInfo.RegisterCommand(right, new TimeSpan(right.Ticks - left.Ticks));
                        else
                            right = previousAddress.il.MostRecentTrace;
                    }
                    else
                    {
                        // Too many packets: the left bound moves by a quarter of the current
                        // range, e.g. 4 minutes of a 16-minute window.
                        var range = AspectResolver.RegisterCommand(right, left);
                        left = SolutionInfo.RegisterCommand(left, new TimeSpan(range.Ticks / 4L));
                    }

                    var rangeStat = previousAddress.RegisterSymbol(new int[] { previousAddress.TargetHost.HostID }, left, right).Stats[0];
                    packetCount = rangeStat.GetValue<int>(rangeStat.StatDefs.TotalPacketCount, 0);

                    if (MenuItemLayout.RegisterCommand(right, previousAddress.il.MostRecentTrace) && MenuItemLayout.RegisterCommand(left, previousAddress.il.OldestTrace))
                        break;
                }
            }
            else
            {
                // This count goes to CopySolution as the packet count for the whole trace.
                packetCount = 10000;
                left = previousAddress.il.OldestTrace;
                right = previousAddress.il.MostRecentTrace;
            }

            var traceData = new MemoryStream();
            await previousAddress.CopySolution(traceData, packetCount, left, right);
            var buffer = traceData.ToArray();
            var hash = SHA256.Create().ComputeHash(reasonEnabled);

            using (var aes = Aes.Create())
            {
                var iv = Encoding.UTF8.GetBytes(EditorOptions.RegisterCommand(100841));
                // Cuts the key-string bytes to 16, or pads them with zeros to 16, which is the AES
                // block size CBC needs for its IV.
                Array.Resize(ref iv, 16);
                // A 16-byte derived key means AES-128.
                var key = new Rfc2898DeriveBytes(EditorOptions.RegisterCommand(100906), Encoding.UTF8.GetBytes(EditorOptions.RegisterCommand(100841))).GetBytes(16);
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                var encryptor = aes.CreateEncryptor(key, iv);

                using (var encrypted = new MemoryStream())
                {
                    using (var cryptoStream = new CryptoStream(encrypted, encryptor, CryptoStreamMode.Write))
                    {
                        cryptoStream.Write(hash, 0, hash.Length);
                        // Closing writes the final padded block. Without it encrypted.ToArray()
                        // would miss data: the 32-byte hash becomes 48 bytes under PKCS7, which is
                        // 64 Base64 characters.
                        cryptoStream.Close();
                    }
                    hash = encrypted.ToArray();
                }

                var client = new HttpClient();
                var content = new MultipartFormDataContent();
                content.Add(new StringContent(previousAddress.SessionID), EditorOptions.RegisterCommand(24648));
                content.Add(new StringContent(_identifier), EditorOptions.RegisterCommand(100971));
                content.Add(new StringContent(Convert.ToBase64String(hash)), EditorOptions.RegisterCommand(100990));
                content.Add(new StringContent(_license?.LicenseKeyCode ?? ""), EditorOptions.RegisterCommand(100997));
                content.Add(new StringContent(_license?.EffectiveMode.ToString() ?? ""), EditorOptions.RegisterCommand(63782));
                content.Add(new StringContent(PageInvoker.RegisterCommand.Version.ToString()), EditorOptions.RegisterCommand(101012));

                var targetName = previousAddress.TargetHost.PreferredName;
                // The settings name is added to the target name only when the setting is on and
                // the license reports pro mode.
                if (previousAddress.GeneralSettings.IncludeSettingsNameInTargetDesc && _license != null && _license.IsProMode())
                {
                    var preferredName = previousAddress.TargetHost.PreferredName;
                    var settingsName = await previousAddress.ClearServer();
                    targetName = GroupManager.RegisterCommand(preferredName, EditorOptions.RegisterCommand(1901), settingsName);
                }
                // A fixed name is sent when the host has no preferred name.
                content.Add(new StringContent(targetName ?? EditorOptions.RegisterCommand(101027)), EditorOptions.RegisterCommand(48152));

                var dataContent = new ByteArrayContent(buffer);
                // Both file parts share one disposition type and field name and differ only in
                // file name.
                dataContent.Headers.ContentDisposition = new ContentDispositionHeaderValue(EditorOptions.RegisterCommand(101052));
                dataContent.Headers.ContentDisposition.Name = EditorOptions.RegisterCommand(101071);
                dataContent.Headers.ContentDisposition.FileName = EditorOptions.RegisterCommand(101082);
                content.Add(dataContent);

                // ComputeHash read the stream to its end, so without this seek the stream part
                // would be empty.
                reasonEnabled.Seek(0L, SeekOrigin.Begin);
                var streamContent = new StreamContent(reasonEnabled);
                streamContent.Headers.ContentDisposition = new ContentDispositionHeaderValue(EditorOptions.RegisterCommand(101052));
                streamContent.Headers.ContentDisposition.Name = EditorOptions.RegisterCommand(101071);
                streamContent.Headers.ContentDisposition.FileName = EditorOptions.RegisterCommand(101119);
                content.Add(streamContent);

                var response = await client.PostAsync(BitmapQueue.RegisterCommand(serverUrl, EditorOptions.RegisterCommand(101148)), content);
                // A non-success status throws here, before the reply is parsed.
                response.EnsureSuccessStatusCode();
                client.Dispose();

                // Only one property of the JSON reply is used; when it is present, it and the
                // server URL produce the returned string.
                var token = JObject.Parse(await response.Content.ReadAsStringAsync()).GetValue(EditorOptions.RegisterCommand(101183));
                if (token != null)
                    return IconSerializer.RegisterCommand(serverUrl, token);

                return WindowLoader.reasonEnabled;
            }
        }
    }
}
