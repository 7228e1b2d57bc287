/*
 * Posts one submission as a multipart form over HTTP and returns the response body, throwing when
 * the status is not a success. The form fields are filled from the arguments and the target, and
 * each VectorManager is added as a file part. A new HttpClient is created and disposed for every
 * call.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace CoreLib
{
    public class WindowList
    {
        // Submits to an HTTP-POST restFull API.
        public static async Task<string> RegisterCommand(
            PartitionCollection target, string tags, string publisherName, string experienceName, string description, string categories, string[] versions, VectorManager[] attachments,
            System.Threading.CancellationToken cancellationToken)
        {
            // Null versions and attachments are replaced with empty arrays, so the join and the
            // loop below run without null checks.
            if (versions == null)
                versions = new string[0];

            if (attachments == null)
                attachments = new VectorManager[] { };

            using (var client = new HttpClient())
            using (var content = new MultipartFormDataContent())
            {
                content.Add(new StringContent(String.Format(EditorOptions.RegisterCommand(158139), publisherName, experienceName), Encoding.UTF8, EditorOptions.RegisterCommand(99647)), EditorOptions.RegisterCommand(158158));
                content.Add(new StringContent(description, Encoding.UTF8, EditorOptions.RegisterCommand(99647)), EditorOptions.RegisterCommand(158175));
                content.Add(new StringContent(target.Platform, Encoding.UTF8, EditorOptions.RegisterCommand(99647)), EditorOptions.RegisterCommand(43));
                content.Add(new StringContent(target.ToString(), Encoding.UTF8, EditorOptions.RegisterCommand(99647)), EditorOptions.RegisterCommand(101012));
                // Tags, the joined versions and categories are combined into one text field, with
                // tags and categories each formatted through BitmapQueue.
                content.Add(new StringContent(string.Join(EditorOptions.RegisterCommand(67018),
                    BitmapQueue.RegisterCommand(EditorOptions.RegisterCommand(158190), tags), String.Join(EditorOptions.RegisterCommand(346), versions),
                    BitmapQueue.RegisterCommand(EditorOptions.RegisterCommand(158213), categories)
                ), Encoding.UTF8, EditorOptions.RegisterCommand(99647)), EditorOptions.RegisterCommand(158244));

                // Each attachment becomes a file part whose form field name and file name come
                // from the VectorManager.
                foreach (var attachment in attachments)
                    content.Add(new ByteArrayContent(attachment.Content), attachment.Name, attachment.FileName);

                content.Headers.ContentType.CharSet = EditorOptions.RegisterCommand(158253);

                var headers = new HttpRequestMessage(HttpMethod.Post, EditorOptions.RegisterCommand(158264)) { Content = content };
                // A fixed string is ASCII-encoded, then Base64-encoded, and formatted through
                // BitmapQueue before being sent as a request header.
                headers.Headers.Add(EditorOptions.RegisterCommand(158341), BitmapQueue.RegisterCommand(EditorOptions.RegisterCommand(158368), Convert.ToBase64String(Encoding.ASCII.GetBytes(EditorOptions.RegisterCommand(158381))))); // Base64-encoding
                headers.Headers.Add(EditorOptions.RegisterCommand(158430), GroupManager.RegisterCommand(target.Platform, EditorOptions.RegisterCommand(1743), target.ToString()));

                var response = await client.SendAsync(headers, cancellationToken);

                // The body is read before the status is checked, so a failed response is read too,
                // but only its status code and reason phrase go into the exception.
                var readContent = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException(EditorOptions.RegisterCommand(158451) + response.StatusCode + EditorOptions.RegisterCommand(217) + response.ReasonPhrase);

                return readContent;
            }
        }

        /// <summary>
        /// Holds one attachment's bytes with its form field name and file name; the values are set
        /// once in the constructor.
        /// </summary>
        public class VectorManager
        {
            public VectorManager(byte[] Content, string Name, string FileName)
            {
                this.Content = Content;
                this.Name = Name;
                this.FileName = FileName;
            }

            public byte[] Content { get; private set; }
            public string Name { get; private set; }
            public string FileName { get; private set; }
        }
    }
}
