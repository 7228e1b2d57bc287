// Stands in for the feedback / report upload server (not available): a plain HTTP server on
// 127.0.0.1 that stores every request it receives (method, path, content type, body) in memory and,
// when given a folder, as one file per upload; it answers 200 with a small JSON object naming the
// upload's number.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace FeedbackServer
{
	public sealed class FeedbackStandIn : IDisposable
	{
		private readonly HttpListener listener = new HttpListener();
		private readonly object sync = new object();
		private readonly List<Upload> uploads = new List<Upload>();
		private readonly string folder;

		public FeedbackStandIn(int port, string folder = null)
		{
			Port = port;
			this.folder = folder;
			listener.Prefixes.Add(string.Format(CultureInfo.InvariantCulture, "http://127.0.0.1:{0}/", port));
		}

		public int Port { get; }

		public string BaseUrl => string.Format(CultureInfo.InvariantCulture, "http://127.0.0.1:{0}/", Port);

		public void Start()
		{
			listener.Start();
			Task.Run(AcceptLoop);
		}

		public Upload[] Uploads
		{
			get
			{
				lock (sync)
					return uploads.ToArray();
			}
		}

		private async Task AcceptLoop()
		{
			while (listener.IsListening)
			{
				HttpListenerContext context;
				try
				{
					context = await listener.GetContextAsync();
				}
				catch (Exception)
				{
					return;
				}
				try
				{
					Store(context.Request);
					Answer(context.Response, 200, "{\"id\":" + Uploads.Length.ToString(CultureInfo.InvariantCulture) + "}");
				}
				catch (Exception ex)
				{
					Answer(context.Response, 500, "{\"error\":\"" + ex.GetType().Name + "\"}");
				}
			}
		}

		private void Store(HttpListenerRequest request)
		{
			byte[] body;
			using (var buffer = new MemoryStream())
			{
				request.InputStream.CopyTo(buffer);
				body = buffer.ToArray();
			}
			var upload = new Upload(request.HttpMethod, request.Url.AbsolutePath, request.ContentType, body);
			lock (sync)
			{
				uploads.Add(upload);
				if (folder != null)
					File.WriteAllBytes(Path.Combine(folder, string.Format(CultureInfo.InvariantCulture, "upload{0}.bin", uploads.Count)), body);
			}
		}

		private static void Answer(HttpListenerResponse response, int status, string json)
		{
			var bytes = Encoding.UTF8.GetBytes(json);
			response.StatusCode = status;
			response.ContentType = "application/json; charset=utf-8";
			response.ContentLength64 = bytes.Length;
			response.OutputStream.Write(bytes, 0, bytes.Length);
			response.Close();
		}

		public void Dispose()
		{
			if (listener.IsListening)
				listener.Stop();
			listener.Close();
		}

		public sealed class Upload
		{
			public Upload(string method, string path, string contentType, byte[] body)
			{
				Method = method;
				Path = path;
				ContentType = contentType;
				Body = body;
			}

			public string Method { get; }
			public string Path { get; }
			public string ContentType { get; }
			public byte[] Body { get; }

			public string BodyText => Encoding.UTF8.GetString(Body);
		}
	}
}
