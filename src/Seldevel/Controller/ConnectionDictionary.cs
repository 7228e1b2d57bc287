/*
 * Holds one client's handles to a remote server's services, plus stat definitions and column
 * definitions built from them. Create builds the instance, whose constructor subscribes to the
 * transport's connection events. It then sets the license service, loads stat definitions, builds
 * both column sets and assigns the remaining services. The column sets are rebuilt whenever the
 * static ConnectionDictionary.RegisterCommand fires, until any connection state change detaches
 * that handler. A forced disconnect is forwarded to ForcefullyDisconnected subscribers.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using CoreLib;
using Seldevel.Alerts;
using Seldevel.Licensing;
using Seldevel.Model;

using Remoting;

namespace Seldevel.Controller
{
    public class ServerConnections : List<ServerConnection> {}

    public class ServerConnection
    {
        public IPingServer PingServer { get; private set; }
        public ILicenseService LicenseService { get; private set; }
        public IAlertSystem AlertSystem { get; private set; }
        public IClientTransport Transport { get; private set; }
        public ScreenService.IScreenService ScreenService { get; private set; }

        private Action _forcefullyDisconnected;
        /// <summary>
        /// The custom accessors update the backing delegate without a lock: each pass combines with
        /// a snapshot and retries if another thread replaced the field before CompareExchange, so
        /// concurrent add and remove calls are not lost.
        /// </summary>
        public event Action ForcefullyDisconnected
        {
            add
            {
                Action startValue;
                Action combineValue;
                do
                {
                    startValue = _forcefullyDisconnected;
                    combineValue = (Action)Delegate.Combine(startValue, value);
                }
                while (System.Threading.Interlocked.CompareExchange<Action>(ref _forcefullyDisconnected, combineValue, startValue) != startValue);
            }
            remove
            {
                Action startValue;
                Action removeValue;
                do
                {
                    startValue = _forcefullyDisconnected;
                    removeValue = (Action)Delegate.Remove(startValue, value);
                }
                while (System.Threading.Interlocked.CompareExchange<Action>(ref _forcefullyDisconnected, removeValue, startValue) != startValue);
            }
        }

        public StatDefList AllStatDefs { get; private set; }

        public ConnectionEditor TargetColumnDefs;
        public ConnectionEditor SummaryColumnDefs;

        /// <summary>
        /// AllStatDefs is cleared first, so a null server leaves it null and leaves the column sets
        /// as they were.
        /// </summary>
        async private Task SetPingServer(IPingServer pingServer)
        {
            PingServer = pingServer;
            AllStatDefs = null;
            if (PingServer == null)
                return;

            IHostStatDef[] statDefs = await PingServer.GetAllHostStatDefs().ConfigureAwait(false);

            bool magnetoEnabled = await PingServer.IsMagnetoEnabledAsync();

            AllStatDefs = new StatDefList(statDefs);

            // Both column sets share the same StatDefList instance and differ only in license
            // scope.
            TargetColumnDefs = ConnectionDictionary.IncreaseConnection(LicenseScope.previousAddress, License.EffectiveMode, magnetoEnabled, null);
            TargetColumnDefs.StatDefs = AllStatDefs;

            SummaryColumnDefs = ConnectionDictionary.IncreaseConnection(LicenseScope.dataMap, License.EffectiveMode, magnetoEnabled, null);
            SummaryColumnDefs.StatDefs = AllStatDefs;

            // This is a static event, so it keeps a reference to this connection until a
            // connection state change removes the handler.
            ConnectionDictionary.RegisterCommand += ResetColumnDefs;
        }

        private void ResetColumnDefs()
        {
            // Uses the synchronous IsMagnetoEnabled and reuses the already loaded AllStatDefs
            // instead of fetching them again.
            Boolean magnetoEnabled = (Boolean)PingServer.IsMagnetoEnabled();

            TargetColumnDefs = ConnectionDictionary.IncreaseConnection(LicenseScope.previousAddress, License.EffectiveMode, magnetoEnabled, null);
            TargetColumnDefs.StatDefs = AllStatDefs;

            SummaryColumnDefs = ConnectionDictionary.IncreaseConnection(LicenseScope.dataMap, License.EffectiveMode, magnetoEnabled, null);
            SummaryColumnDefs.StatDefs = AllStatDefs;
        }

        public static async Task<ServerConnection> Create(
            IClientTransport transport,
            IPingServer pingServer,
            ILicenseService licenseService,
            IAlertSystem alertSystem,
            ScreenService.IScreenService screenService)
        {
            ServerConnection connection = new ServerConnection(transport);

            // The license service must be set before SetPingServer, because building the column
            // sets reads License, which calls LicenseService.GetCurrent.
            connection.LicenseService = licenseService;

            await connection.SetPingServer(pingServer).ConfigureAwait(false);

            connection.AlertSystem = alertSystem;
            connection.Transport = transport;
            connection.ScreenService = screenService;

            return connection;
        }

        public ILicense License
        {
            get
            {
                // Fetched from the service on every read, not cached.
                return LicenseService.GetCurrent();
            }
        }

        private ServerConnection(IClientTransport transport)
        {
            // With a null transport no connection events arrive, so ResetColumnDefs stays attached
            // and ForcefullyDisconnected never fires.
            if (transport != null)
            {
                transport.ConnectionChangedEvent += this.Transport_ConnectionChangedEvent;
            }
        }

        private void Transport_ConnectionChangedEvent(IClientTransport transport, ConnectionState state)
        {
            // Every state change, not only a disconnect, detaches the column reset handler, and
            // nothing in this class attaches it again.
            ConnectionDictionary.RegisterCommand -= ResetColumnDefs;
            if (state == ConnectionState.ForcefullyDisconnected)
            {
                if (_forcefullyDisconnected != null)
                    _forcefullyDisconnected();
            }
        }
    }
}
