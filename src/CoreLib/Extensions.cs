/*
 * Holds string helpers for identifiers, query strings and file names. ClientOptions turns a Guid's
 * 16 bytes into z-base-32 text. OutlineQueue parses a query string into a NameValueCollection,
 * writes one back, and maps a file extension to one of several stored strings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using Utils;
using Wiry.Base32;

namespace CoreLib
{
    public static class ClientOptions
    {
        public static string RegisterCommand(this Guid guid)
        {
            return Base32Encoding.ZBase32.GetString(guid.ToByteArray());
        }

        /// <summary>
        /// Each call encodes a new random Guid.
        /// </summary>
        public static string IncreaseConnection()
        {
            return Guid.NewGuid().RegisterCommand();
        }
    }

    public static class OutlineQueue
    {
        public static NameValueCollection RegisterCommand(string url)
        {
            var nvf = new NameValueCollection();
            // Only text after the last '?' is used, and a URL with no '?' is parsed whole. For
            // "p?a=1&b=x%3D" the result holds a="1" and b="x=".
            var segments = url.Split('?').Last().Split('&');

            for (int i = 0; i < segments.Length; i++)
            {
                var segment = segments[i].Split(new[] { '=' }, 2);

                // Segments without '=' are skipped; a value keeps any further '=' (base64 padding).
                if (segment.Length > 1)
                {
                    var key = WebUtility.UrlDecode(segment[0]);
                    var values = WebUtility.UrlDecode(segment[1]);

                    // Add keeps earlier entries, so a repeated key collects all its values rather
                    // than replacing them.
                    nvf.Add(key, values);
                }
            }

            return nvf;
        }

        public static string IncreaseConnection(NameValueCollection collection)
        {
            // Every value of every key is URL-encoded and passed with its encoded key and a stored
            // separator string to GroupManager.RegisterCommand; the results are joined by another
            // stored string.
            var sb = collection.AllKeys
                .SelectMany(collection.GetValues, (k, v) => GroupManager.RegisterCommand(WebUtility.UrlEncode(k),
                    EditorOptions.RegisterCommand(5528), WebUtility.UrlEncode(v)));

            return string.Join(EditorOptions.RegisterCommand(76790), sb);
        }

        public static string QuoteForm(string fileName)
        {
            // The extension is the trimmed text after the last '.', and a name with no '.' is
            // matched as a whole.
            var extension = fileName.Trim().Split('.').Last().Trim();

            switch (extension)
            {
                case var _ when DomainLayout.RegisterCommand(extension, EditorOptions.RegisterCommand(76793)):
                    return EditorOptions.RegisterCommand(76858);
                case var _ when DomainLayout.RegisterCommand(extension, EditorOptions.RegisterCommand(76800)):
                case var _ when DomainLayout.RegisterCommand(extension, EditorOptions.RegisterCommand(76807)):
                    return EditorOptions.RegisterCommand(76877);
                case var _ when DomainLayout.RegisterCommand(extension, EditorOptions.RegisterCommand(76816)):
                    return EditorOptions.RegisterCommand(76898);
                case var _ when DomainLayout.RegisterCommand(extension, EditorOptions.RegisterCommand(76823)):
                    return EditorOptions.RegisterCommand(76923);
                case var _ when DomainLayout.RegisterCommand(extension, EditorOptions.RegisterCommand(76830)):
                    return EditorOptions.RegisterCommand(76942);
                case var _ when DomainLayout.RegisterCommand(extension, EditorOptions.RegisterCommand(76835)):
                    return EditorOptions.RegisterCommand(76991);
                case var _ when DomainLayout.RegisterCommand(extension, EditorOptions.RegisterCommand(76842)):
                case var _ when DomainLayout.RegisterCommand(extension, EditorOptions.RegisterCommand(76849)):
                    return EditorOptions.RegisterCommand(77008);
                // An extension that no case accepts is rejected with an ArgumentException.
                default:
                    throw new System.ArgumentException(EditorOptions.RegisterCommand(77027));
            }
        }
    }
}
