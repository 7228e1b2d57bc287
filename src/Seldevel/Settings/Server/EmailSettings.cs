/*
 * Keeps the SMTP password encrypted only while the settings are being written. OnSerializing saves
 * the plain password and replaces it with "enc::::", the UTF-32 byte count, a "|" and the Base64
 * of the encrypted bytes. OnSerialized then restores the plain value. The two calls must come as a
 * pair, or the object keeps the encoded text in memory. On load, DecryptSmtpPassword reverses the
 * encoding, and it leaves values without the prefix as they are.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using Utils;
using Seldevel.Common;

namespace Seldevel.Settings.Server
{
    public class EmailSettings : SettingsBase
    {
        /// <summary>
        /// Both Crypto.Encrypt and Crypto.Decrypt use this key, so stored passwords stay readable
        /// only while both use the same value.
        /// </summary>
        const string ENCRYPTION_PASSWORD = "ENCRYPTION_PASSWORD_PLACEHOLDER";
        const string PASS_ENCODED_PREFIX = "enc::::";

        [Setting]
        public string ReturnAddress { get; set; }
        [Setting]
        public string SmtpServer { get; set; }
        [Setting("25", ProductOS.NotSpecified, true)]
        public int ServerPort { get; set; }
        [Setting("false", ProductOS.NotSpecified, true)]
        public bool UseSmtpAuth { get; set; }
        [Setting]
        public string SmtpServerUsername { get; set; }
        [Setting]
        public string SmtpServerPassword { get; set; }
        [Setting("true", ProductOS.NotSpecified, true)]
        public bool UseStartTls { get; set; }

        private string _origSmptPass;


        public override void OnSerializing()
        {
            if (string.IsNullOrWhiteSpace(SmtpServerPassword) == false)
            {
                // The plain text is kept so that OnSerialized can put it back after writing.
                _origSmptPass = SmtpServerPassword;

                var bytesToencrypt = System.Text.Encoding.UTF32.GetBytes(SmtpServerPassword);
                var bytes = Crypto.Encrypt(bytesToencrypt, ENCRYPTION_PASSWORD);
                var base64 = Convert.ToBase64String(bytes);

                // A two-character password gives 8 UTF-32 bytes, so it is stored as "enc::::8|"
                // followed by Base64.
                SmtpServerPassword = String.Format("{0}{1}|{2}", PASS_ENCODED_PREFIX, bytesToencrypt.Length, base64);
            }
        }

        public override void OnSerialized()
        {
            // A null backup means nothing was encrypted on this pass, so blank passwords are left
            // alone.
            if (_origSmptPass != null)
            {
                SmtpServerPassword = _origSmptPass;
                _origSmptPass = null;
            }
        }

        /// <summary>
        /// Runs after deserialization under any serializer that honours OnDeserializedAttribute.
        /// </summary>
        [OnDeserialized]
        internal void DecryptSmtpPassword(StreamingContext ctx)
        {
            if (string.IsNullOrWhiteSpace(SmtpServerPassword) == false)
            {
                // Check if this is an encrypted value. (If unencrypted, just use it as-is)
                if (SmtpServerPassword.StartsWith(PASS_ENCODED_PREFIX))
                {
                    // Decrypt the original password.

                    var temp = SmtpServerPassword.Remove(0, PASS_ENCODED_PREFIX.Length);
                    // With a limit of 2, everything after the first "|" stays in one piece as the
                    // Base64 part.
                    var split = temp.Split(new[] { "|" }, 2, StringSplitOptions.None);
                    var passwordByteCount = int.Parse(split[0]);
                    var base64 = Convert.FromBase64String(split[1]);
                    var decrypted = Crypto.Decrypt(base64, ENCRYPTION_PASSWORD);

                    // Only the recorded byte count is kept, so any extra bytes returned by Decrypt
                    // are dropped before UTF-32 decoding.
                    SmtpServerPassword = System.Text.Encoding.UTF32.GetString(decrypted.Take(passwordByteCount).ToArray());
                }
            }
        }




    }
}
