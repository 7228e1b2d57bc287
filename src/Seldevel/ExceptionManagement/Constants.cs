using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace Seldevel.ExceptionManagement
{
    public static class Constants
    {
        /// <summary>
        /// The engine's version as its assembly carries it.
        /// </summary>
        public static readonly string Version = typeof(Constants).Assembly.GetName().Version.ToString();
    }

    /// <summary>
    /// The machine's state for a report: operating system, runtime and the running processes.
    /// </summary>
    public class OSVersionInfo
    {
        public List<string> Processes { get; } = Process.GetProcesses().Select(p => p.ProcessName).OrderBy(n => n).ToList();

        public List<string> ToStringList()
        {
            return new List<string> { RuntimeInformation.OSDescription, RuntimeInformation.OSArchitecture.ToString(), RuntimeInformation.FrameworkDescription };
        }
    }
}
