using System.Threading.Tasks;
using CoreLib;
using Remoting.Internal;
using Seldevel.Alerts;
using Seldevel.Controller;

namespace Engine.Start
{
	/// <summary>
	/// The client side of the engine: connects to a running engine on 127.0.0.1 with the project's
	/// own proxies, under the service names the engine registers.
	/// </summary>
	public static class Client
	{
		public static Task<ServerConnection> Connect(int port)
		{
			Seldevel.Common.RemoteHelper.Init(Remoting.ConstructType.Client);
			var transport = new TcpClientTransport(port);
			return ServerConnection.Create(transport,
				new DomainInvoker(EditorOptions.RegisterCommand(93112), transport),
				new LicenseServiceProxy(EditorOptions.RegisterCommand(64668), transport),
				new PaneTable(L.AlertSystemServiceName, transport),
				new OutlineManager(EditorOptions.RegisterCommand(1494), transport));
		}
	}
}
