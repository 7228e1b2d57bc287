/*
 * Declares plain data holders for cloud session details, hub connection state on the sentinel and
 * magneto sides, and progress reports, each behind its own interface. Every class has only an
 * empty public constructor and read-write auto-properties. Each carries the
 * Remoting.ConstructClass(ByClassName) attribute that is also used on StreamStream.
 */
using System;
using System.Reactive.Subjects;
using System.Reactive.Linq;

using MagHubClient;

using Seldevel.Model;
using Seldevel.Controller;

namespace Seldevel.Model
{
	[Remoting.ConstructClass(Remoting.ConstructType.ByClassName)]
	public class CloudConnectSessionInfo : ICloudConnectSessionInfo
	{
		public CloudConnectSessionInfo()
		{
		}

		public string OriginalTarget { get; set; }

		/// <summary>
		/// Both timestamps read as DateTime.MinValue until assigned, and nothing here keeps them in
		/// order.
		/// </summary>
		public DateTime LastSampleSetPersistedDateTime { get; set; }

		public DateTime LastSampleSetCollectedDateTime { get; set; }

		public string SessionUniqueID { get; set; }

		public long HubSessionID { get; set; }

		public long LastSampleSetDbId { get; set; }

		public CollectorMode Status { get; set; }
	}

	/// <summary>
	/// This type represents the connection info for a single SentinelConnection
	/// </summary>
	[Remoting.ConstructClass(Remoting.ConstructType.ByClassName)]
	public class SentinelConnectionInfo : ISentinelConnectionInfo
	{
		public SentinelConnectionInfo()
		{
		}

		public MagHubClientConnectionState ConnectionState { get; set; }

		public int OpenSentinelSessions { get; set; }

		public string LastConnectionErrorMessage { get; set; }
	}

	[Remoting.ConstructClass(Remoting.ConstructType.ByClassName)]
	public class MagnetoConnectionInfo : IMagnetoConnectionInfo
	{
		public MagnetoConnectionInfo()
		{
		}

		public MagHubClientConnectionState ConnectionState { get; set; }

		public int OpenMagnetoSessions { get; set; }

		public string LastConnectionErrorMessage { get; set; }
	}

	[Remoting.ConstructClass(Remoting.ConstructType.ByClassName)]
	public class ProgressChangedEventArgs : IProgressChangedEventArgs
	{
		public ProgressChangedEventArgs()
		{
		}

		/// <summary>
		/// Any float is accepted, since no range is enforced here.
		/// </summary>
		public float ProgressPercent { get; set; }

		public string StatusMessage { get; set; }
	}
}
