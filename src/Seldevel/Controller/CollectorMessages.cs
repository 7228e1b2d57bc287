/*
 * Declares data-contract message and argument types for collector, sentinel, cloud-connect and
 * agent state, each marked ConstructClass(ConstructType.DataContract). Apart from the exception
 * type, each has a public parameterless constructor and settable properties, so it can be created
 * empty and filled field by field. Most are plain property bags that implement a matching
 * interface. ClientSentinelInfo alone adds behaviour: it copies from a hub SentinelInfo, clones
 * itself and builds display and debug strings.
 */
using System;
using CoreLib;
using Seldevel.Controller;
using Remoting;

namespace Seldevel.Controller
{
  /// <summary>
  /// Single-status result; Status holds the OpenSquadResultStatus default value until it is set.
  /// </summary>
  [ConstructClass(ConstructType.DataContract)]
  public class OpenSquadResult : IOpenSquadResult
  {
    public OpenSquadResult() { }

    public OpenSquadResultStatus Status { get; set; }
  }
  
  [ConstructClass(ConstructType.DataContract)]
  public class CollectorSessionData : ICollectorSessionData
  {
    public CollectorSessionData() { }

    public string CollectorID { get; set; }

    public string SessionID { get; set; }
  }

  /// <summary>
  /// Carries the new Interval as a TimeSpan for the collector named by CollectorID.
  /// </summary>
  [ConstructClass(ConstructType.DataContract)]
  public class TraceIntervalChangedArgs : ITraceIntervalChangedArgs
  {
    public TraceIntervalChangedArgs() { }

    public string CollectorID { get; set; }

    public TimeSpan Interval { get; set; }
  }

  [ConstructClass(ConstructType.DataContract)]
  public class FinalHopOnlyChangedArgs : IFinalHopOnlyChangedArgs
  {
    public FinalHopOnlyChangedArgs() { }

    public string CollectorID { get; set; }

    public bool FinalHopOnly { get; set; }
  }

  [ConstructClass(ConstructType.DataContract)]
  public class ConfigurationChangedArgs : IConfigurationChangedArgs
  {
    public ConfigurationChangedArgs() { }

    public string CollectorID { get; set; }

    public string ConfigurationID { get; set; }

    public string ConfigurationName { get; set; }
  }

  [ConstructClass(ConstructType.DataContract)]
  public class AggregationProcessState : IAggregationProcessState
  {
    public AggregationProcessState() { }

    public bool Started { get; set; }
  }

  /// <summary>
  /// Names the sentinel by its string UniqueID, whereas SentinelOfflineNotificationArgs and
  /// SentinelLndDeviceDataArgs use the numeric SentinelID.
  /// </summary>
  [ConstructClass(ConstructType.DataContract)]
  public class MagnetoSentinelOnlineStatusChangedArgs : IMagnetoSentinelOnlineStatusChangedArgs
  {
    public MagnetoSentinelOnlineStatusChangedArgs() { }

    public string SentinelUniqueID { get; set; }

    public bool IsOnline { get; set; }
  }

  [ConstructClass(ConstructType.DataContract)]
  public class SentinelOfflineNotificationArgs : ISentinelOfflineNotificationArgs
  {
    public SentinelOfflineNotificationArgs() { }

    public long SentinelID { get; set; }
    public long SessionID { get; set; }
    public string Message { get; set; }
    public bool IsConfigured { get; set; }
  }

  /// <summary>
  /// Two session counts paired with the sentinel they describe; Info stays null until assigned.
  /// </summary>
  [ConstructClass(ConstructType.DataContract)]
  public class SentinelInfoWithSessionCounts : ISentinelInfoWithSessionCounts
  {
    public SentinelInfoWithSessionCounts()
    {

    }

    public int AllSessions { get; set; }
    public int AssociatedSessions { get; set; }

    public ClientSentinelInfo Info { get; set; }
  }


  /// <summary>
  /// Client-side copy of a sentinel record, built from the hub SentinelInfo by FromSentinelInfo.
  /// </summary>
  [ConstructClass(ConstructType.DataContract)]
  public class ClientSentinelInfo : IClientSentinelInfo
  {
    public ClientSentinelInfo() { }

    public string Name { get; set; }

    public long ID { get; set; }

    public string UniqueID { get; set; }

    public bool IsOnline { get; set; }
    public string SecurityKey { get; set; }

    /// <summary>
    /// An online sentinel shows Name alone; an offline one gets the string returned by
    /// EditorOptions.RegisterCommand(89939) appended. A null Name becomes empty in the
    /// interpolation.
    /// </summary>
    public string DisplayString => $"{Name}{(IsOnline ? string.Empty : EditorOptions.RegisterCommand(89939))}";

    /// <summary>
    /// Copies five fields one to one; a null argument throws NullReferenceException on the first
    /// member access.
    /// </summary>
    public static ClientSentinelInfo FromSentinelInfo(MagHubShared.Data_Transfer_Objects.SentinelInfo s)
    {
      return new ClientSentinelInfo()
      {
        ID = s.ID,
        IsOnline = s.IsOnline,
        Name = s.Name,
        SecurityKey = s.SecurityKey,
        UniqueID = s.UniqueID
      };
    }

    /// <summary>
    /// MemberwiseClone makes a shallow copy. Every field here is a string, long or bool, and
    /// strings cannot be changed, so the clone shares no mutable state with the original.
    /// </summary>
    public ClientSentinelInfo Clone()
    {
      return (ClientSentinelInfo)MemberwiseClone();
    }

    /// <summary>
    /// IsOnline selects one of two EditorOptions.RegisterCommand strings, and
    /// FileLoader.RegisterCommand combines them with Name into the result.
    /// </summary>
    public string GetDebugInfoString()
    {
      return FileLoader.RegisterCommand(EditorOptions.RegisterCommand(89960), Name, EditorOptions.RegisterCommand(1901), IsOnline ? EditorOptions.RegisterCommand(89996) : EditorOptions.RegisterCommand(89981));
    }
  }

  [ConstructClass(ConstructType.DataContract)]
  public class MagnetoConnectionChangedArgs : IMagnetoConnectionChangedArgs
  {
    public MagnetoConnectionChangedArgs()
    {

    }

    public bool Connected { get; set; }
  }

  [ConstructClass(ConstructType.DataContract)]
  public class SentinelConnectionChangedArgs : ISentinelConnectionChangedArgs
  {
    public SentinelConnectionChangedArgs()
    {

    }

    public bool Connected { get; set; }
  }

  /// <summary>
  /// State is a raw int here, unlike the bool Connected of MagnetoConnectionChangedArgs.
  /// </summary>
  [ConstructClass(ConstructType.DataContract)]
  public class MagnetoClientConnectionChangedArgs : IMagnetoClientConnectionChangedArgs
  {
    public MagnetoClientConnectionChangedArgs()
    {

    }

    public int State { get; set; }
  }

  [ConstructClass(ConstructType.DataContract)]
  public class SentinelClientConnectionChangedArgs : ISentinelClientConnectionChangedArgs
  {
    public SentinelClientConnectionChangedArgs()
    {

    }

    public int State { get; set; }
  }

  /// <summary>
  /// Describes one discovered device for the sentinel with SentinelID; the two string arrays stay
  /// null unless a sender sets them.
  /// </summary>
  [ConstructClass(ConstructType.DataContract)]
  public class SentinelLndDeviceDataArgs : ISentinelLndDeviceDataArgs
  {
    public SentinelLndDeviceDataArgs()
    {

    }

    public long SentinelID { get; set; }
    public string IP { get; set; }
    public string MacVendorInfo { get; set; }
    public string MacAddress { get; set; }
    public float ResponseLatency { get; set; }
    public string[] DiscoveryProtocols { get; set; }
	public string[] Descriptions { get; set; }
	public string Hostname { get; set; }
  }

  [ConstructClass(ConstructType.DataContract)]
  public class CloudConnectConfigChangedArgs : ICloudConnectConfigChangedArgs
  {
    public CloudConnectConfigChangedArgs() { }
    
    public bool MagnetoEnabled { get; set; }
    
    public bool SentinelEnabled { get; set; }
  }

  /// <summary>
  /// Carries a message with its CloudConnectMessageType and extra string Args, which stay null
  /// unless set.
  /// </summary>
  [ConstructClass(ConstructType.DataContract)]
  public class CloudConnectMessageArgs : ICloudConnectMessageArgs
  {
    public CloudConnectMessageArgs() { }

    public string Message { get; set; }
    public CloudConnectMessageType Type { get; set; }
    public string[] Args { get; set; }
  }

  /// <summary>
  /// Two plain counts, both zero until a sender sets them.
  /// </summary>
  [ConstructClass(ConstructType.DataContract)]
  public class CloudConnectStatusBarArgs : ICloudConnectStatusBarArgs
  {
    public CloudConnectStatusBarArgs() { }

    public int SessionLimit { get; set; }
    public int RunningSessions { get; set; }
  }

  [ConstructClass(ConstructType.DataContract)]
  public class CloudConnectAgentConfig : ICloudConnectAgentConfig
  {
    public CloudConnectAgentConfig() { }

    public string MachineID { get; set; }
    public string AgentName { get; set; }
    public string ConfigLinkID { get; set; }
  }

  [ConstructClass(ConstructType.DataContract)]
  public class MaghubBetaMessageReceivedArgs : IMaghubBetaMessageReceivedArgs
  {
    public MaghubBetaMessageReceivedArgs() { }

    public string Message { get; set; }
    public bool Disable { get; set; }
  }


  [ConstructClass(ConstructType.DataContract)]
  public class CloudConnectStatusChangedArgs : ICloudConnectStatusChangedArgs
  {
    public CloudConnectStatusChangedArgs() { }

    public bool Enabled { get; set; }
  }

  [ConstructClass(ConstructType.DataContract)]
  public class AgentEnablementChangedArgs : IAgentEnablementChangedArgs
  {
    public AgentEnablementChangedArgs() { }

    public bool Enabled { get; set; }
  }

  /// <summary>
  /// Identifies a refused session by its numeric SessionID and SentinelID, together with the
  /// reason, a text message and a SessionLimit count.
  /// </summary>
  [ConstructClass(ConstructType.DataContract)]
  public class SessionRefusedArgs : ISessionRefusedArgs
  {
    public SessionRefusedArgs() { }

    public long SessionID { get; set; }
    public long SentinelID { get; set; }
    public MagHubShared.Messaging.Messages.SentinelMessages.SessionRefusedReason Reason { get; set; }
    public string Message { get; set; }
    public int SessionLimit { get; set; }
  }

  /// <summary>
  /// Only a message constructor exists, so the base Exception supplies everything else; unlike the
  /// other types, it has no parameterless constructor.
  /// </summary>
  [ConstructClass(ConstructType.DataContract)]
  public class CloudConnectException : Exception
  {
    public CloudConnectException(string message)
      : base(message)
    {

    }
  }

  /// <summary>
  /// Derives from ToolboxQueue rather than implementing an interface; FileBytes holds the whole
  /// file content in memory as one array.
  /// </summary>
  [ConstructClass(ConstructType.DataContract)]
  public class VersionUpdateArgs : ToolboxQueue
  {
    public VersionUpdateArgs()
    {

    }
    public string Version { get; set; }
    public byte[] FileBytes { get; set; }
  }

  /// <summary>
  /// Derives from FileHelper; ShouldUninstall is false unless a sender sets it.
  /// </summary>
  [ConstructClass(ConstructType.DataContract)]
  public class CloudConnectDeactivatedArgs : FileHelper
  {
    public bool ShouldUninstall { get; set; }
    public CloudConnectDeactivatedArgs()
    {

    }
  }
}
