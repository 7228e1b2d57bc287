/*
 * Keeps the information gathered about network devices and turns it into display text.
 * StoreOptions is tied to one IP address at construction. Its other attributes (MAC address,
 * vendor, latency, protocol and description lists, hostname) are filled in later through setters
 * that store a value only when it differs, refresh a cached joined string where there is one, and
 * then raise the matching change event. Handlers are added and removed with a lock-free
 * compare-and-swap loop and run synchronously on the thread that calls the setter. SearchProcess,
 * SelectEmulator and ToString read the cached values to give per-column comparable keys, a row of
 * column strings and a one-line summary, while DeviceSettings is an immutable IP and MAC pair and
 * StoreProvider holds one ping reply and formats it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Collections;
using System.Threading;
using Seldevel.NetworkDiscovery;

namespace CoreLib
{
    /// <summary>
    /// Mutable record for one device: the IP is fixed by the constructor and serves as the stable
    /// identity, while every other attribute may arrive later, in any order and more than once.
    /// </summary>
    public class StoreOptions
    {
        // 基础数据
        private readonly IPAddress _ip;             // 设备 IP
        /// <summary>
        /// Formatted once in the constructor, so IPString and the column and summary methods reuse
        /// one string instead of calling ToString on each read; a null ip makes the constructor
        /// throw.
        /// </summary>
        private readonly string _ipString;          // 设备 IP 字符串（参考避免GC）

        /// <summary>
        /// Stays null until the first non-null address is assigned through IncreaseConnection, and
        /// can't be set back to null afterwards.
        /// </summary>
        private PhysicalAddress _macAddress;        // 设备 MAC 地址
        /// <summary>
        /// Starts empty rather than null so the Replace call in SelectEmulator works before any MAC
        /// is known.
        /// </summary>
        private string _macAddressString = string.Empty;

        /// <summary>
        /// Empty until ShowIcon is assigned, so column and summary output read an empty vendor
        /// rather than null.
        /// </summary>
        private string _macVendor = string.Empty;             // Mac厂商


        // ping延迟(单位: ms)   https://docs.microsoft.com/zh-cn/dotnet/api/system.net.networkinformation.pingreply.rountriptime?view=netframework-4.5
        private float _latency = float.NaN;
               
        /// <summary>
        /// Joined form of the protocol array, kept in step by the DisconnectCondition setter; empty
        /// until the first assignment.
        /// </summary>
        private string _discoveryProtocolsString = string.Empty;
        /// <summary>
        /// Change detection on this array is by reference, so editing its elements in place leaves
        /// DiscoveryProtocolsString stale and raises no event; assign a new array instead.
        /// </summary>
        private string[] _discoveryProtocols;

        // 支持的服务/协议
        private string _descriptionsString = string.Empty;
        /// <summary>
        /// Same rule as the protocol array: replace it as a whole through ProcessResource, or
        /// DescriptionsString won't follow.
        /// </summary>
        private string[] _descriptions;


        // 主机名
        private string _hostname = string.Empty;

        
        
        // 信号量
        private Action _macAddressChanged;          // MAC地址改变
        /// <summary>
        /// Each add or remove reads the current handler list, builds a new one with
        /// Delegate.Combine or Delegate.Remove, passes it through DatabaseLayout.RegisterCommand,
        /// and publishes it with Interlocked.CompareExchange only if the field still holds the list
        /// that was read. If another thread swapped it meanwhile, the loop retries from that newer
        /// list, so concurrent subscriptions are not lost. Raised by the IncreaseConnection setter.
        /// </summary>
        public event Action RegisterCommand
        {
            add
            {
                var previousValue = _macAddressChanged;
                Action assumedValue;
                do
                {
                    assumedValue = previousValue;
                    var desiredValue = DatabaseLayout.RegisterCommand(Delegate.Combine(assumedValue, value));
                    // CompareExchange returns the value it found in the field; when that equals
                    // assumedValue the swap took place and the loop ends.
                    previousValue = Interlocked.CompareExchange(ref _macAddressChanged, desiredValue, assumedValue);
                } while (previousValue != assumedValue);
            }
            remove {
                var previousValue = _macAddressChanged;
                Action assumedValue;
                do
                {
                    assumedValue = previousValue;
                    // The loop's exit depends only on whether the field changed under it, not on
                    // whether value was subscribed, so removing an unknown handler still finishes.
                    var desiredValue = DatabaseLayout.RegisterCommand(Delegate.Remove(assumedValue, value));
                    previousValue = Interlocked.CompareExchange(ref _macAddressChanged, desiredValue, assumedValue);
                } while (previousValue != assumedValue);
            }
        }

        private Action _macVendorChanged;        // Mac厂商改变
        /// <summary>
        /// Same compare-and-swap subscription scheme as RegisterCommand, over _macVendorChanged,
        /// which the ShowIcon setter raises.
        /// </summary>
        public event Action QuoteForm
        {
            add
            {
                var previousValue = _macVendorChanged;
                Action assumedValue;
                do
                {
                    assumedValue = previousValue;
                    var desiredValue = DatabaseLayout.RegisterCommand(Delegate.Combine(assumedValue, value));
                    previousValue = Interlocked.CompareExchange(ref _macVendorChanged, desiredValue, assumedValue);
                } while (previousValue != assumedValue);
            }
            remove
            {
                var previousValue = _macVendorChanged;
                Action assumedValue;
                do
                {
                    assumedValue = previousValue;
                    var desiredValue = DatabaseLayout.RegisterCommand(Delegate.Remove(assumedValue, value));
                    previousValue = Interlocked.CompareExchange(ref _macVendorChanged, desiredValue, assumedValue);
                } while (previousValue != assumedValue);
            }
        }

        private Action _latencyChanged;          // Ping延迟更新
        /// <summary>
        /// Same compare-and-swap subscription scheme, over _latencyChanged, which the SearchStore
        /// setter raises.
        /// </summary>
        public event Action InsertToolbar
        {
            add
            {
                var previousValue = _latencyChanged;
                Action assumedValue;
                do
                {
                    assumedValue = previousValue;
                    var desiredValue = DatabaseLayout.RegisterCommand(Delegate.Combine(assumedValue, value));
                    previousValue = Interlocked.CompareExchange(ref _latencyChanged, desiredValue, assumedValue);
                } while (previousValue != assumedValue);
            }
            remove
            {
                var previousValue = _latencyChanged;
                Action assumedValue;
                do
                {
                    assumedValue = previousValue;
                    var desiredValue = DatabaseLayout.RegisterCommand(Delegate.Remove(assumedValue, value));
                    previousValue = Interlocked.CompareExchange(ref _latencyChanged, desiredValue, assumedValue);
                } while (previousValue != assumedValue);
            }
        }

        private Action _protocolsChanged;       // 服务/协议更新
        /// <summary>
        /// Same compare-and-swap subscription scheme, over _protocolsChanged, which the
        /// DisconnectCondition setter raises.
        /// </summary>
        public event Action SaveFunction
        {
            add
            {
                var previousValue = _protocolsChanged;
                Action assumedValue;
                do
                {
                    assumedValue = previousValue;
                    var desiredValue = DatabaseLayout.RegisterCommand(Delegate.Combine(assumedValue, value));
                    previousValue = Interlocked.CompareExchange(ref _protocolsChanged, desiredValue, assumedValue);
                } while (previousValue != assumedValue);
            }
            remove
            {
                var previousValue = _protocolsChanged;
                Action assumedValue;
                do
                {
                    assumedValue = previousValue;
                    var desiredValue = DatabaseLayout.RegisterCommand(Delegate.Remove(assumedValue, value));
                    previousValue = Interlocked.CompareExchange(ref _protocolsChanged, desiredValue, assumedValue);
                } while (previousValue != assumedValue);
            }
        }

        private Action _descriptionsChanged;         // 描述改变
        /// <summary>
        /// Same compare-and-swap subscription scheme, over _descriptionsChanged, which the
        /// ProcessResource setter raises.
        /// </summary>
        public event Action CloneStream
        {
            add
            {
                var previousValue = _descriptionsChanged;
                Action assumedValue;
                do
                {
                    assumedValue = previousValue;
                    var desiredValue = DatabaseLayout.RegisterCommand(Delegate.Combine(assumedValue, value));
                    previousValue = Interlocked.CompareExchange(ref _descriptionsChanged, desiredValue, assumedValue);
                } while (previousValue != assumedValue);
            }
            remove
            {
                var previousValue = _descriptionsChanged;
                Action assumedValue;
                do
                {
                    assumedValue = previousValue;
                    var desiredValue = DatabaseLayout.RegisterCommand(Delegate.Remove(assumedValue, value));
                    previousValue = Interlocked.CompareExchange(ref _descriptionsChanged, desiredValue, assumedValue);
                } while (previousValue != assumedValue);
            }
        }

        private Action _hostnameChanged;    // 主机名改变
        /// <summary>
        /// Same compare-and-swap subscription scheme, over _hostnameChanged, which the
        /// ReduceControl setter raises.
        /// </summary>
        public event Action ReplaceNode
        {
            add
            {
                var previousValue = _hostnameChanged;
                Action assumedValue;
                do
                {
                    assumedValue = previousValue;
                    var desiredValue = DatabaseLayout.RegisterCommand(Delegate.Combine(assumedValue, value));
                    previousValue = Interlocked.CompareExchange(ref _hostnameChanged, desiredValue, assumedValue);
                } while (previousValue != assumedValue);
            }
            remove
            {
                var previousValue = _hostnameChanged;
                Action assumedValue;
                do
                {
                    assumedValue = previousValue;
                    var desiredValue = DatabaseLayout.RegisterCommand(Delegate.Remove(assumedValue, value));
                    previousValue = Interlocked.CompareExchange(ref _hostnameChanged, desiredValue, assumedValue);
                } while (previousValue != assumedValue);
            }
        }

        // --------------------------------------------------------------------------------------------
        public StoreOptions(IPAddress ip) => (_ip, _ipString) = (ip, ip.ToString());

        // --------------------------------------------------------------------------------------------
        /// <summary> 设备 IP </summary>
        public IPAddress IP => _ip;
        /// <summary> 设备 IPString </summary>
        public string IPString => _ipString;

        /// <summary> 设备 MAC 地址字符串 </summary>
        public string MacAddressString
        {
            get => _macAddressString;
            private set => _macAddressString = value;
        }

        public PhysicalAddress IncreaseConnection
        {
            get => _macAddress;
            set
            {
                // The first non-null assignment passes because _macAddress is still null. Later
                // ones pass only when the bytes differ, since PhysicalAddress.Equals compares
                // address bytes. A null value is ignored in every case.
                if (_macAddress == null || !_macAddress.Equals(value))
                {
                    if (value != null)
                    {
                        _macAddress = value;
                        // Each address byte is formatted with a fetched format string and the
                        // pieces are joined with a fetched separator; the text is rebuilt before
                        // the event fires so handlers already see the new MacAddressString.
                        MacAddressString = string.Join(EditorOptions.RegisterCommand(3613), _macAddress.GetAddressBytes().Select(addressByte => addressByte.ToString(EditorOptions.RegisterCommand(152794))));
                        // The ?. skips the call when nobody is subscribed; handlers run
                        // synchronously before the setter returns.
                        _macAddressChanged?.Invoke();
                    }
                }
            }
        }
        /// <summary> 设备所属 Mac 厂商信息 </summary>
        public string ShowIcon  //MacVender
        {
            get => _macVendor;
            set
            {
                // Whether the vendor is stored and the event raised is decided only by
                // VectorEventArgs.RegisterCommand(old, new) returning true.
                if (VectorEventArgs.RegisterCommand(_macVendor, value))
                {
                    _macVendor = value;
                    _macVendorChanged?.Invoke();
                }
            }
        }


        // --------------------------------------------------------------------------------------------
        public float SearchStore                 // ping 延迟
        {
            get => _latency;
            set
            {
                // NaN never equals itself, so assigning NaN while the latency is already NaN still
                // passes this test and raises the event again; any other repeated value is
                // filtered out.
                if (_latency != value)
                {
                    _latency = value;
                    _latencyChanged?.Invoke();
                }
            }
        }

        public string DiscoveryProtocolsString { get => _discoveryProtocolsString; private set => _discoveryProtocolsString = value; }                   // 服务字符串   支持的服务/协议
        /// <summary> 设备 设备 支持的服务/协议 </summary>
        public string[] DisconnectCondition //Protocols
        {
            get => _discoveryProtocols;
            set
            {
                // Arrays are compared by reference: a new array with the same contents still
                // counts as a change, rebuilds the string and raises the event.
                if (_discoveryProtocols != value)
                {
                    _discoveryProtocols = value;
                    // The cached string is updated before the event is raised, so handlers reading
                    // DiscoveryProtocolsString get the new text.
                    DiscoveryProtocolsString = string.Join(EditorOptions.RegisterCommand(58322), _discoveryProtocols);// 服务字符串
                    _protocolsChanged?.Invoke();
                }
            }
        }

        public string DescriptionsString
        {
            get => _descriptionsString;
            private set => _descriptionsString = value;
        }

        public string[] ProcessResource
        {
            get => _descriptions;
            set
            {
                // A null value is ignored, so once descriptions are set they can be replaced but
                // not cleared; as with protocols, the comparison is by reference.
                if (_descriptions != value && value != null)
                {
                    _descriptions = value;
                    DescriptionsString = string.Join(EditorOptions.RegisterCommand(58325), _descriptions);
                    _descriptionsChanged?.Invoke(); //Descriptions
                }
            }
        }

        /// <summary> Dns主机名 </summary>
        public string ReduceControl //Hostname
        {
            get => _hostname;
            set
            {
                // Uses the same change test as ShowIcon, through VectorEventArgs.RegisterCommand.
                if (VectorEventArgs.RegisterCommand(_hostname, value))
                {
                    _hostname = value;
                    _hostnameChanged?.Invoke();
                }
            }
        }
        // --------------------------------------------------------------------------------------------
        /// <summary> 获取特定类型的值 </summary>
        public IComparable SearchProcess(DeviceInfoColumnType columnType)
            => columnType switch
            {
                
                DeviceInfoColumnType.Descriptions =>    (IComparable)DescriptionsString,        // Descriptions
                DeviceInfoColumnType.Hostname =>        ReduceControl,             // Hostname
                DeviceInfoColumnType.IP =>              (IComparable)Utils.ActivitySelectionType.QuoteForm(IP),   // ip
                DeviceInfoColumnType.MacAddr =>         MacAddressString,          // Mac地址
                DeviceInfoColumnType.MacVender =>       ShowIcon,                // ShowIcon
                DeviceInfoColumnType.PingLatency =>     SearchStore,               // ping 延迟
                DeviceInfoColumnType.Protocols =>       DiscoveryProtocolsString,  // 支持的服务/协议
                _ =>                                    (IComparable)Utils.ActivitySelectionType.QuoteForm(IP),   // ip
            };

        /// <summary> 打印信息 </summary>
        public override string ToString()
        {
            // The format string is fetched by number and is filled with the seven values of
            // objMass in their order: IP, protocols, MAC, vendor, hostname, latency, descriptions.
            // This differs from the column order of SelectEmulator.
            string strMsg = EditorOptions.RegisterCommand(58332);
            // Latency goes in as a boxed float, so string.Format renders it with the current
            // culture, and an unmeasured latency prints as that culture's NaN text.
            object[] objMass = { IPString, DiscoveryProtocolsString, MacAddressString, ShowIcon, ReduceControl, SearchStore, DescriptionsString };
            
            string strRes = string.Format(strMsg, objMass);

            return strRes;
        }

        /// <summary> 获取各列的字符串值 </summary>
        public IEnumerable<string> SelectEmulator()
        {
            // The latency column stays empty while the latency is NaN, its initial value before
            // any measurement is stored.
            string tmp = string.Empty;
            if (!float.IsNaN(SearchStore)) //Latency
            {
                // Invariant culture keeps the decimal separator a dot, so 12.5 becomes "12.5"
                // whatever the machine's locale.
                tmp = SearchStore.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            // Seven columns in fixed order: IP, MAC, vendor, protocols, descriptions, hostname,
            // latency. Each text column has every occurrence of the same fetched string removed;
            // the latency text is used as is.
            List<string> columns = new List<string>
            {
                IPString.Replace(EditorOptions.RegisterCommand(214), ""),
                MacAddressString.Replace(EditorOptions.RegisterCommand(214), ""),
                ShowIcon.Replace(EditorOptions.RegisterCommand(214), ""),//MacVender
                DiscoveryProtocolsString.Replace(EditorOptions.RegisterCommand(214), ""),// 服务字符串
                DescriptionsString.Replace(EditorOptions.RegisterCommand(214), ""), //Descriptions
                ReduceControl.Replace(EditorOptions.RegisterCommand(214), ""),//Hostname
                tmp
            };
            // Returned as a fully built List, so each call snapshots the current values rather
            // than reading them lazily.
            return columns;
        }
    }
    /// <summary> 设备的基础信息 </summary>
    public class DeviceSettings
    {
        /// <summary>
        /// Both fields are set only by the constructor, so an instance never changes after
        /// creation; null arguments are stored as given.
        /// </summary>
        private readonly IPAddress _ip;

        private readonly PhysicalAddress _macAddress;   // 设备 MAC 地址

        /// <summary> 构造节点基础信息 </summary>
        public DeviceSettings(IPAddress ip, PhysicalAddress macAddress) => (_ip, _macAddress) = (ip, macAddress);

        /// <summary> 设备 IP </summary>
        public IPAddress IP => _ip;

        /// <summary> 设备 MAC 地址 </summary>
        public PhysicalAddress MacAddress => _macAddress;
    }

    /// <summary>
    ///  Ping 信息，用于显示结果
    /// </summary>
    public class StoreProvider
    {
        /// <summary>
        /// Stays null when the two-argument constructor is used, as does Latency stay at
        /// TimeSpan.Zero.
        /// </summary>
        private IPAddress _replyAddress;
        private IPAddress _targetAddress;
        private TimeSpan _latency;
        private string _statusMessage;
        /// <summary> 构造 Ping 信息 </summary>
        public StoreProvider(IPAddress targetAddress, IPAddress replyAddress, TimeSpan latency, string statusMessage) =>
            (TargetAddress, ReplyAddress, Latency, StatusMessage) = (targetAddress, replyAddress, latency, statusMessage);

        /// <summary>
        /// Used for results without a reply: only the target and the status message are set.
        /// </summary>
        public StoreProvider(IPAddress targetAddress, string statusMessage) => (TargetAddress, StatusMessage) = (targetAddress, statusMessage);

        /// <summary> 目标设备 </summary>
        public bool RegisterCommand => ReplyAddress == Server.reasonEnabled;    // Target

        /// <summary> 来源设备 </summary>
        public IPAddress ReplyAddress
        {
            // RegisterCommand compares this property with Server.reasonEnabled using ==, and since
            // IPAddress defines no == operator this is a reference comparison, true only for that
            // same instance or when both are null.
            get => _replyAddress;
            private set => _replyAddress = value;
        }

        /// <summary> 目标设备 </summary>
        public IPAddress TargetAddress
        {
            get => _targetAddress;
            private set => _targetAddress = value;
        }

        /// <summary> Ping 延迟 </summary>
        public TimeSpan Latency
        {
            // When RegisterCommand is false, ToString prints this as TotalMilliseconds, a double,
            // so 1.5 ms keeps its fraction; when it is true, only the target address is formatted.
            get => _latency;
            private set => _latency = value;
        }

        /// <summary> 状态说明 </summary>
        public string StatusMessage {
            get => _statusMessage;
            private set => _statusMessage = value;
        }

        /// <summary> 打印信息 </summary>
        public override string ToString() =>
            RegisterCommand ?
                string.Format(EditorOptions.RegisterCommand(58610), TargetAddress) :
                string.Format(EditorOptions.RegisterCommand(58653), TargetAddress, ReplyAddress, Latency.TotalMilliseconds, StatusMessage);
    }
}
