// Stands in for the graph share server (not available): a plain HTTP server on 127.0.0.1. A POST
// is kept in memory under the next number and answered with a JSON object whose link field holds
// the share's path relative to the server's base URL.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ShareServer
{
	public sealed class ShareStandIn : IDisposable
	{
		private readonly HttpListener listener = new HttpListener();
		private readonly object sync = new object();
		private readonly List<Share> shares = new List<Share>();
		private readonly string linkField;

		/// <summary>
		/// linkField is the name of the answer's field the client reads the link from.
		/// </summary>
		public ShareStandIn(int port, string linkField)
		{
			Port = port;
			this.linkField = linkField;
			listener.Prefixes.Add(BaseUrl);
		}

		public int Port { get; }

		public string BaseUrl => string.Format(CultureInfo.InvariantCulture, "http://127.0.0.1:{0}/", Port);

		public Share[] Shares
		{
			get
			{
				lock (sync)
					return shares.ToArray();
			}
		}

		public void Start()
		{
			listener.Start();
			Task.Run(AcceptLoop);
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
					if (context.Request.HttpMethod == "POST")
					{
						var share = Store(context.Request);
						var answer = new JObject { [linkField] = share.LinkPath };
						Answer(context.Response, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(answer.ToString()));
					}
					else
						Answer(context.Response, 405, "text/plain", new byte[0]);
				}
				catch (Exception ex)
				{
					Answer(context.Response, 500, "text/plain", Encoding.UTF8.GetBytes(ex.GetType().Name));
				}
			}
		}

		private Share Store(HttpListenerRequest request)
		{
			byte[] body;
			using (var buffer = new MemoryStream())
			{
				request.InputStream.CopyTo(buffer);
				body = buffer.ToArray();
			}
			lock (sync)
			{
				var number = shares.Count + 1;
				var share = new Share(number, request.Url.AbsolutePath, request.ContentType, body);
				shares.Add(share);
				return share;
			}
		}

		private static void Answer(HttpListenerResponse response, int status, string contentType, byte[] bytes)
		{
			response.StatusCode = status;
			response.ContentType = contentType;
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

		public sealed class Share
		{
			public Share(int number, string path, string contentType, byte[] body)
			{
				Number = number;
				Path = path;
				ContentType = contentType;
				Body = body;
			}

			public int Number { get; }
			public string Path { get; }
			public string ContentType { get; }
			public byte[] Body { get; }

			public string LinkPath => string.Format(CultureInfo.InvariantCulture, "share/{0}", Number);
		}
	}
}
