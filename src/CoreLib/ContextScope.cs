/*
 * Holds one recorded session's persistable state: database and hub IDs, target names and address,
 * start and end times, modes, sample count and state. It keeps them as plain fields behind get/set
 * properties, filled either by the full constructor or by setters after the parameterless one.
 * TargetName and DisplayName parse TargetDescription again on every read, with no caching.
 * DisplayDate turns the stored times into a localized label, picking one of three formats by how
 * start and end compare.
 */
using System;
using System.Net;
using System.Globalization;
using AngleSharp.Dom;
using Remoting;
using Seldevel.Persistence;
using Seldevel.Controller;
using Exception = System.Exception;

namespace CoreLib
{
    [ConstructClass(ConstructType.Persistence)]
    public class ContextScope : ISessionSnapshot
    {
        #region Field

        long _dbID;
        string _sessionID;
        DateTime _startTime;
        DateTime _endTime;
        /// <summary>
        /// Two separate target strings: the constructor takes originalTarget before
        /// targetDescription, the reverse of this declaration order.
        /// </summary>
        string _targetDescription, _originalTarget;
        IPAddress _targetAddress;
        SessionPersistenceMode _persistenceMode;
        DynamicDnsMode _dynamicDnsMode;
        string _sentinelID, _magnetoID;
        /// <summary>
        /// Hub-side IDs kept apart from _dbID, so the session can carry a local ID and a hub ID at
        /// the same time.
        /// </summary>
        long _hubSentinelID, _hubSessionID;
        CollectorMode _collectorMode;
        /// <summary>
        /// Read and written through the AdHocLoadCycles property, not through a property of the
        /// field's own name.
        /// </summary>
        int _adhocLogoutCycles;
        SessionState _state;
        /// <summary>
        /// Stored as long, but the full constructor takes an int, so values set there are limited
        /// to the int range; only the setter can store larger counts.
        /// </summary>
        long _sampleCount;
        /// <summary>
        /// Neither constructor sets this, and it is not derived from _sampleCount, so it stays
        /// false until the setter is called, even when SampleCount is non-zero.
        /// </summary>
        bool _hasSamples;

        #endregion

        /// <summary>
        /// Leaves every field at its default: null strings and address, zero IDs, DateTime.MinValue
        /// times and the zero value of each enum.
        /// </summary>
        public ContextScope()
        {
        }

        /// <summary>
        /// Several neighbouring parameters share a type (originalTarget/targetDescription,
        /// magnetoID/sentinelID, hubSentinelID/hubSessionID), so swapped arguments compile
        /// silently; keep call sites in this exact order.
        /// </summary>
        public ContextScope(long dbID, string sessionID, DateTime startTime, DateTime endTime, string originalTarget, 
            string targetDescription, IPAddress targetAddress, SessionPersistenceMode persistenceMode,
            int adhocLogoutCycles, int sampleCount, DynamicDnsMode dynamicDnsMode,
            string magnetoID, string sentinelID, long hubSentinelID, long hubSessionID,
            CollectorMode collectorMode, SessionState state = SessionState.Unknown)
        {
            _dbID = dbID;
            _sessionID = sessionID;
            _startTime = startTime;
            _endTime = endTime;
            _targetDescription = targetDescription;
            _originalTarget = originalTarget;
            _targetAddress = targetAddress;
            _persistenceMode = persistenceMode;
            _adhocLogoutCycles = adhocLogoutCycles;
            // The int argument widens implicitly into the long field.
            _sampleCount = sampleCount;

            _dynamicDnsMode = dynamicDnsMode;
            _sentinelID = sentinelID;
            _hubSentinelID = hubSentinelID;
            _hubSessionID = hubSessionID;
            _magnetoID = magnetoID;
            _collectorMode = collectorMode;
            _hubSessionID = hubSessionID;
            // When the caller omits state, the session starts as SessionState.Unknown.
            _state = state;
        }

        /// <summary>
        /// データベースID
        /// </summary>
        public long DbID
        {
            get { return _dbID; }
            set { _dbID = value; }
        }

        /// <summary>
        /// セッションID
        /// </summary>
        public string SessionID
        {
            get { return _sessionID; }
            set { _sessionID = value; }
        }

        /// <summary>
        /// 開始時刻(UTC)
        /// </summary>
        public DateTime StartTime
        {
            get { return _startTime; }
            set { _startTime = value; }
        }

        /// <summary>
        /// 終了時刻(UTC)
        /// </summary>
        public DateTime EndTime
        {
            get { return _endTime; }
            set { _endTime = value; }
        }

        /// <summary>
        /// ターゲットIPアドレス
        /// </summary>
        public IPAddress TargetIP
        {
            get { return _targetAddress; }
            set { _targetAddress = value; }
        }

        public SessionPersistenceMode PersistenceMode
        {
            get { return _persistenceMode; }
            set { _persistenceMode = value; }
        }

        /// <summary>
        /// このセッションが作成された時点でのDynamicDnsMode
        /// </summary>
        public DynamicDnsMode DynamicDnsMode
        {
            get { return _dynamicDnsMode; }
            set { _dynamicDnsMode = value; }
        }

        /// <summary>
        /// Sentinel 固有ID。
        /// </summary>
        public string SentinelID
        {
            get { return _sentinelID; }
            set { _sentinelID = value; }
        }

        /// <summary>
        /// 所属するMagnetoクライアントID
        /// </summary>
        public string MagnetoID
        {
            get { return _magnetoID; }
            set { _magnetoID = value; }
        }
        

        /// <summary>
        /// MagHubデータベースID
        /// </summary>
        public long HubSessionID
        {
            get { return _hubSessionID; }
            set { _hubSessionID = value; }
        }

        /// <summary>
        /// 対応するSentinelのMagHubデータベースID
        /// </summary>
        public long HubSentinelID
        {
            get { return _hubSentinelID; }
            set { _hubSentinelID = value; }
        }

        public CollectorMode CollectorMode
        {
            get { return _collectorMode; }
            set { _collectorMode = value; }
        }

        /// <summary>
        /// Backed by _adhocLogoutCycles.
        /// </summary>
        public int AdHocLoadCycles
        {
            get { return _adhocLogoutCycles; }
            set { _adhocLogoutCycles = value; }
        }

        public long SampleCount
        {
            get {  return _sampleCount;  }
            set { _sampleCount = value; }
        }

        /// <summary>
        /// Independent flag; callers must keep it consistent with SampleCount themselves.
        /// </summary>
        public bool HasSamples
        {
            get { return _hasSamples; }
            set { _hasSamples = value; }
        }

        /// <summary>
        /// ターゲット名
        /// プレフィックス等付きのフォーマットを内含する場合があります。
        /// </summary>
        public string TargetDescription
        {
            get { return _targetDescription; }
            set { _targetDescription = value; }
        }

        /// <summary>
        /// 当初のターゲット名
        /// </summary>
        public string OriginalTarget
        {
            get { return _originalTarget; }
            set { _originalTarget = value; }
        }

        /// <summary>
        /// Re-parses TargetDescription on each access and returns the NetProtocol part of the
        /// result.
        /// </summary>
        public string TargetName => TargetDescription.Parse().NetProtocol;

        /// <summary>
        /// ターゲット名
        /// UI表示用。
        /// </summary>
        public string DisplayName => TargetDescription.Parse().ClientName;

        public SessionState State
        {
            get { return _state; }
            set { _state = value; }
        }

        /// <summary>
        /// Builds the label from three cases in order: the first check on the raw stored times,
        /// then the same-date check, then a full start and end range.
        /// </summary>
        public string DisplayDate
        {
            get
            {
                // Date and time patterns come from the UI culture, so the label follows the
                // display language rather than the formatting culture.
                CultureInfo ci = System.Globalization.CultureInfo.CurrentUICulture;
                // ToLocalTime treats a value of Unspecified kind as UTC, which matches the UTC
                // contract of StartTime and EndTime.
                DateTime st = StartTime.ToLocalTime();
                DateTime et = EndTime.ToLocalTime();

                // This comparison uses the stored values, not the local ones, so it is decided
                // before any time-zone shift.
                if (MenuItemLayout.CompareDateTimes(StartTime, EndTime))
                {
                    // Only the start date and start time are passed, so this format shows no end
                    // at all.
                    return string.Format(EditorOptions.ProgressTitle, st.ToString(ci.DateTimeFormat.ShortDatePattern),
                        st.ToString(ci.DateTimeFormat.ShortTimePattern));
                }
                // Same local calendar date, the date that is printed: one date and two times.
                if (MenuItemLayout.CompareDateTimes(st.Date, et.Date))
                {
                    return string.Format(EditorOptions.AllowDiagnosticOutput, st.ToString(ci.DateTimeFormat.ShortDatePattern), 
                        st.ToString(ci.DateTimeFormat.ShortTimePattern), et.ToString(ci.DateTimeFormat.ShortTimePattern));
                }

                // Fallback when the local dates differ, for example a session running from late
                // evening to the next morning: both dates and both times are printed.
                return string.Format(EditorOptions.TimecodeFormat, st.ToString(ci.DateTimeFormat.ShortDatePattern) , 
                    st.ToString(ci.DateTimeFormat.ShortTimePattern), et.ToString(ci.DateTimeFormat.ShortDatePattern) ,
                    et.ToString(ci.DateTimeFormat.ShortTimePattern));
            }
        }
    }
}
