/*
 * Plain data classes that XmlSerializer maps to and from XML. Each public property is bound to an
 * XML attribute of the same name through XmlAttribute, except two: TemplateTable.IsVisible, which
 * has no attribute, and TemplateTable.TimeGraphs, which is written as a nested TimeGraphs element
 * holding one TimeGraph element per DockingPaneDesigner. Every class has a public parameterless
 * constructor, which XmlSerializer needs to create instances while reading. The only member with
 * logic is TemplateTable.RegisterCommand, which hands UniqueID to a helper and returns the result
 * as a string.
 */
namespace CoreLib {
    /// <summary>
    /// Written as one TimeGraph element inside a TemplateTable's TimeGraphs list.
    /// </summary>
    public class DockingPaneDesigner {
        private string hostId;
        private string ipAddress;
        private int visible;
        public DockingPaneDesigner() {
        }
        [System.Xml.Serialization.XmlAttribute("HostID")]
        public string HostID {
            get {
                return hostId;
            }
            set {
                hostId = value;
            }
        }
        [System.Xml.Serialization.XmlAttribute("IPAddress")]
        public string IPAddress {
            get {
                return ipAddress;
            }
            set {
                ipAddress = value;
            }
        }
        /// <summary>
        /// Stored as an int, not a bool, so the attribute holds a number; it is 0 until set or
        /// read.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("Visible")]
        public int Visible {
            get {
                return visible;
            }
            set {
                visible = value;
            }
        }
    }
    /// <summary>
    /// Three string attributes; when one of them is null, XmlSerializer leaves it out of the output
    /// instead of writing an empty attribute.
    /// </summary>
    public class DiskScope {
        private string targetId;
        private string hostId;
        private string ip;
        public DiskScope() {
        }
        [System.Xml.Serialization.XmlAttribute("TargetID")]
        public string TargetID {
            get {
                return targetId;
            }
            set {
                targetId = value;
            }
        }
        [System.Xml.Serialization.XmlAttribute("HostID")]
        public string HostID {
            get {
                return hostId;
            }
            set {
                hostId = value;
            }
        }
        [System.Xml.Serialization.XmlAttribute("IP")]
        public string IP {
            get {
                return ip;
            }
            set {
                ip = value;
            }
        }
    }
    /// <summary>
    /// The largest of these records, with string, int and bool attributes plus a nested list; unset
    /// ints read back as 0 and unset bools as false.
    /// </summary>
    public class TemplateTable {
        private string targetName;
        private string ip;
        private string dns;
        private int traceCount;
        private string focusPeriod;
        private int traceInterval;
        private string uniqueSaveName;
        private string config;
        private string uniqueId;
        private bool isVisible;
        private bool targetPaused;
        private string workspaceDataFile;
        private string targetSpecificAlerts;
        private System.Collections.Generic.List<DockingPaneDesigner> timeGraphs;
        public TemplateTable() {
        }
        [System.Xml.Serialization.XmlAttribute("TargetName")]
        public string TargetName {
            get {
                return targetName;
            }
            set {
                targetName = value;
            }
        }
        [System.Xml.Serialization.XmlAttribute("IP")]
        public string IP {
            get {
                return ip;
            }
            set {
                ip = value;
            }
        }
        [System.Xml.Serialization.XmlAttribute("DNS")]
        public string Dns {
            get {
                return dns;
            }
            set {
                dns = value;
            }
        }
        /// <summary>
        /// TraceCount and TraceInterval are plain ints with no range check here, so negative values
        /// round-trip unchanged.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("TraceCount")]
        public int TraceCount {
            get {
                return traceCount;
            }
            set {
                traceCount = value;
            }
        }
        [System.Xml.Serialization.XmlAttribute("FocusPeriod")]
        public string FocusPeriod {
            get {
                return focusPeriod;
            }
            set {
                focusPeriod = value;
            }
        }
        [System.Xml.Serialization.XmlAttribute("TraceInterval")]
        public int TraceInterval {
            get {
                return traceInterval;
            }
            set {
                traceInterval = value;
            }
        }
        [System.Xml.Serialization.XmlAttribute("UniqueSaveName")]
        public string UniqueSaveName {
            get {
                return uniqueSaveName;
            }
            set {
                uniqueSaveName = value;
            }
        }
        [System.Xml.Serialization.XmlAttribute("Config")]
        public string Config {
            get {
                return config;
            }
            set {
                config = value;
            }
        }
        [System.Xml.Serialization.XmlAttribute("UniqueID")]
        public string UniqueID {
            get {
                return uniqueId;
            }
            set {
                uniqueId = value;
            }
        }
        /// <summary>
        /// With no XmlAttribute, XmlSerializer writes this public property as a child element, such
        /// as &lt;IsVisible&gt;true&lt;/IsVisible&gt;, not as an attribute.
        /// </summary>
        public bool IsVisible {
            get {
                return isVisible;
            }
            set {
                isVisible = value;
            }
        }
        [System.Xml.Serialization.XmlAttribute("TargetPaused")]
        public bool TargetPaused {
            get {
                return targetPaused;
            }
            set {
                targetPaused = value;
            }
        }
        [System.Xml.Serialization.XmlAttribute("WorkspaceDataFile")]
        public string WorkspaceDataFile {
            get {
                return workspaceDataFile;
            }
            set {
                workspaceDataFile = value;
            }
        }
        [System.Xml.Serialization.XmlAttribute("TargetSpecificAlerts")]
        public string TargetSpecificAlerts {
            get {
                return targetSpecificAlerts;
            }
            set {
                targetSpecificAlerts = value;
            }
        }
        /// <summary>
        /// Serialized as &lt;TimeGraphs&gt;&lt;TimeGraph HostID=".." IPAddress=".."
        /// Visible=".."/&gt;&lt;/TimeGraphs&gt;; while the list is null, nothing is written for it.
        /// </summary>
        [System.Xml.Serialization.XmlArrayItem("TimeGraph")]
        [System.Xml.Serialization.XmlArray("TimeGraphs")]
        public System.Collections.Generic.List<DockingPaneDesigner> TimeGraphs {
            get {
                return timeGraphs;
            }
            set {
                timeGraphs = value;
            }
        }
        /// <summary>
        /// UniqueID is passed exactly as stored, so it is null until it has been set or read from
        /// XML.
        /// </summary>
        public string RegisterCommand() {
            return Utils.EditorTokenSelectionType.InsertToolbar(UniqueID).ToString();
        }
    }
}
