// Stand-in for the licence server, which cannot be had. It is
// a plain HTTP listener on 127.0.0.1 at a given port that refuses every request with
// 403 Forbidden and an empty body. It issues no licence bundle, knows no key and signs nothing.
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace LicenseServer
{
	public sealed class RefusingLicenseServer : IDisposable
	{
		private readonly HttpListener m_Listener = new HttpListener();
		private readonly Task m_Loop;
		private int m_Requests;

		public RefusingLicenseServer(int port)
		{
			Address = new Uri("http://127.0.0.1:" + port + "/");
			m_Listener.Prefixes.Add(Address.ToString());
			m_Listener.Start();
			m_Loop = Task.Run(Serve);
		}

		/// <summary>
		/// The address a client's URL override points at.
		/// </summary>
		public Uri Address { get; }

		/// <summary>
		/// Requests refused so far.
		/// </summary>
		public int Requests => Volatile.Read(ref m_Requests);

		private async Task Serve()
		{
			while (m_Listener.IsListening)
			{
				HttpListenerContext context;
				try
				{
					context = await m_Listener.GetContextAsync().ConfigureAwait(false);
				}
				catch (Exception) when (!m_Listener.IsListening)
				{
					return;
				}
				catch (HttpListenerException)
				{
					return;
				}
				Interlocked.Increment(ref m_Requests);
				context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
				context.Response.ContentLength64 = 0;
				context.Response.Close();
			}
		}

		public void Dispose()
		{
			m_Listener.Stop();
			m_Listener.Close();
		}
	}
}
