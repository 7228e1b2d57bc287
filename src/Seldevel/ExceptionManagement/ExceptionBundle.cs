/*
 * Captures an exception and the diagnostic context around it as a report that serializes to JSON
 * and can be packed into a zip. A bundle built from a live exception computes its messages, stack
 * traces, hash, type names and display text on first read. Each is taken from the exception's
 * Chain() in reversed order and then cached. Setters let a deserialized bundle supply these values
 * instead. Callers fill the context fields, and SetSystemState copies OS details. ToZip writes the
 * ToJson output plus an optional settings dump.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using CoreLib;

namespace Seldevel.ExceptionManagement
{
    public class ExceptionBundle
    {
        /// <summary>
        /// The default covers both constructors, and Newtonsoft overwrites it when the JSON being
        /// read carries this field.
        /// </summary>
        public int ReportVersion { get; set; } = 2;
        /// <summary>
        /// Only identity and version are fixed here. Derived properties read _exception later, so
        /// changes to its Data before the first read still show up.
        /// </summary>
        public ExceptionBundle(Exception ex)
        {
            _exception = ex;
            this.Id = Guid.NewGuid().ToString();
            this.DateTimeOccured = DateTime.UtcNow;
            FullVersion = Constants.Version;
        }

        /// <summary>
        /// Used for deserialization: with _exception null, every lazy getter returns just what was
        /// assigned, or null.
        /// </summary>
        public ExceptionBundle() { }

        List<string> _exceptionMessages;
        public List<string> ExceptionMessages
        {
            get
            {
                // A cached value is reused, but assigning null on a live bundle makes the next
                // read compute it again.
                if (_exceptionMessages == null && _exception != null)
                {
                    // One entry per chained exception, for example
                    // "System.InvalidOperationException: boom", since Type.ToString gives the full
                    // name.
                    _exceptionMessages = _exception.Chain()
                        .Reverse()
                        .Select(ex => $"{ex.GetType()}: {ex.Message}")
                        .ToList();
                }

                return _exceptionMessages;
            }
            set
            {
                _exceptionMessages = value;
            }
        }

        List<string> _exceptionStackTraces;
        public List<string> ExceptionStackTraces
        {
            get
            {
                if (_exceptionStackTraces == null && _exception != null)
                {
                    // SelectMany flattens every exception's lines into one list with no marker
                    // where one exception ends and the next begins.
                    _exceptionStackTraces = _exception.Chain()
                        .Reverse()
                        .SelectMany(ex => ex.EnhancedStackTraceLines())
                        .ToList();
                }

                return _exceptionStackTraces;
            }
            set
            {
                _exceptionStackTraces = value;
            }
        }

        List<string> _originalExceptionStackTraces;
        public List<string> OriginalExceptionStackTraces
        {
            get
            {
                if (_originalExceptionStackTraces == null && _exception != null)
                {
                    // A never-thrown exception has a null StackTrace and adds no lines. Blank
                    // lines are dropped, and at each "\r\n" the longer separator matches at the
                    // '\r', so no stray '\r' is left behind.
                    _originalExceptionStackTraces = _exception.Chain()
                        .Reverse()
                        .SelectMany(ex => ex.StackTrace?.Split(new[] { "\n", "\r\n" }, StringSplitOptions.RemoveEmptyEntries) ?? new string[0])
                        .ToList();
                }

                return _originalExceptionStackTraces;
            }
            set
            {
                _originalExceptionStackTraces = value;
            }
        }

        List<Dictionary<string, string>> _exceptionProperties;
        public List<Dictionary<string, string>> ExceptionProperties
        {
            get
            {
                if (_exceptionProperties == null && _exception != null)
                {
                    _exceptionProperties = _exception.ExceptionProperties();
                }

                return _exceptionProperties;
            }
            set
            {
                _exceptionProperties = value;
            }
        }

        public string FullVersion { get; set; }

        List<Dictionary<string, string>> _exceptionData;
        public List<Dictionary<string, string>> ExceptionData
        {
            get
            {
                if (_exceptionData == null && _exception != null)
                {
                    _exceptionData = _exception.ExceptionData();
                }

                return _exceptionData;
            }
            set
            {
                _exceptionData = value;
            }
        }

        Exception _exception;
        [JsonIgnore]
        public Exception OriginalException
        {
            get
            {
                return _exception;
            }
        }
        public string Id { get; set; }
        public long CloudID { get; set; }
        [JsonIgnore]
        public byte[] Screenshot { get; set; }
        [JsonIgnore]
        public byte[] ZippedMasterFile { get; set; }
        public string[] LicenseInfo { get; set; }
        public string[] CloudConnectInfo { get; set; }
        public List<string> SystemState { get; set; }
        public List<string> SystemRunnningProcesses { get; set; }
        public DateTime DateTimeOccured { get; set; }
        public string SerializedSettings { get; set; }
        public Dictionary<string, string[]> ThreadStackTraces { get; set; }

        public bool WasServiceBoundaryException { get; set; }

        string _exceptionType;
        public string ExceptionType
        {
            get
            {
                if (_exceptionType == null && _exception != null)
                {
                    // The same value as FullTypeName, cached in a separate field, so each can be
                    // set independently after deserialization.
                    _exceptionType = _exception.GetBaseException().GetType().FullName;
                }

                return _exceptionType;
            }
            set
            {
                _exceptionType = value;
            }
        }
        /// <summary>
        /// Shared by all instances and created on the first hash.
        /// </summary>
        static SHA256 _shaProvider;
        string _stackTraceHash;
        public string StackTraceHash
        {
            get
            {
                if (_stackTraceHash == null && _exception != null)
                {
                    // Only type names and stack traces are hashed, never messages, so the same
                    // failure path with different messages gives the same hash.
                    var chainString = string.Join("\r\n", _exception.Chain()
                        .Reverse()
                        .Select(ex => $"{ex.GetType().FullName}:" + (ex.StackTrace ?? string.Empty)));

                    var shaHash = (_shaProvider ?? (_shaProvider = SHA256.Create()))
                        .ComputeHash(Encoding.UTF8.GetBytes(chainString));

                    // BitConverter yields "AB-CD-..." in uppercase. Removing the dashes leaves 64
                    // uppercase hex characters.
                    _stackTraceHash = BitConverter.ToString(shaHash).Replace("-", string.Empty);
                }

                return _stackTraceHash;
            }
            set
            {
                _stackTraceHash = value;
            }
        }

        string _fullTypeName;
        public string FullTypeName
        {
            get
            {
                if (_fullTypeName == null && _exception != null)
                {
                    _fullTypeName = _exception.GetBaseException().GetType().FullName;
                }

                return _fullTypeName;
            }
            set
            {
                _fullTypeName = value;
            }
        }

        /// <summary>
        /// Matches on the exact full name, not assignability, so a subclass of T returns false. It
        /// also works on deserialized bundles because FullTypeName is serialized.
        /// </summary>
        public bool IsExceptionType<T>() where T : Exception
        {
            return typeof(T).FullName == this.FullTypeName;
        }

        string _displayMessage;
        public string DisplayMessage
        {
            get
            {
                if(_displayMessage == null && _exception != null)
                {
                    // Each block is "FullName: Message", a line break, then its enhanced lines,
                    // and blocks are joined by CRLF. Trim strips the trailing "\r\n" left when the
                    // last exception has no lines.
                    _displayMessage = string.Join("\r\n", _exception.Chain()
                        .Reverse()
                        .Select(ex => $"{ex.GetType().FullName}: {ex.Message}\r\n{string.Join("\r\n", ex.EnhancedStackTraceLines())}"))
                        .Trim();
                }

                return _displayMessage;
            }
            set
            {
                _displayMessage = value;
            }
        }
        string _shortDisplayMessage;
        public string ShortDisplayMessage
        {
            get
            {
                if(_shortDisplayMessage == null && _exception != null)
                {
                    // Only the innermost base exception's message, with no type or trace.
                    _shortDisplayMessage = _exception.GetBaseException().Message;
                }

                return _shortDisplayMessage;
            }
            set
            {
                _shortDisplayMessage = value;
            }
        }

        /// <summary>
        /// Serialized as a nested report with the same shape.
        /// </summary>
        public ExceptionBundle ClientBoundaryExceptionBundle { get; set; }

        /// <summary>
        /// state must not be null.
        /// </summary>
        public void SetSystemState(OSVersionInfo state)
        {
            this.SystemState = state.ToStringList();
            this.SystemRunnningProcesses = state.Processes;
        }

        public string ToJson(Formatting format = Formatting.None)
        {
            return JsonConvert.SerializeObject(this, format);
        }

        public byte[] ToZip()
        {
            using (var zipStream = new MemoryStream())
            {
                // leaveOpen is true so zipStream survives disposal of the archive. Disposing the
                // archive writes the central directory, so it must happen before ToArray.
                using (var zip = new ZipArchive(zipStream, ZipArchiveMode.Create, true))
                {
                    // Disposing the writer closes the entry. Create mode allows only one open
                    // entry at a time, so this must finish before the settings entry is created.
                    using (var reportStream = zip.CreateEntry("report.json", CompressionLevel.Fastest).Open())
                    using (var writer = new StreamWriter(reportStream))
                    {
                        // Screenshot and ZippedMasterFile carry JsonIgnore, so neither appears in
                        // the archive.
                        writer.Write(this.ToJson(Formatting.Indented));
                    }
                    // The settings entry is written only when there is text to dump.
                    if (!string.IsNullOrEmpty(this.SerializedSettings))
                    {
                        using (var dumpStream = zip.CreateEntry("settingsDump.json", CompressionLevel.Fastest).Open())
                        using (var writer = new StreamWriter(dumpStream))
                        {
                            writer.Write(this.SerializedSettings);
                        }
                    }
                }

                return zipStream.ToArray();
            }
        }
    }
}
