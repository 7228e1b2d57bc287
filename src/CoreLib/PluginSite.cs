/*
 * Exposes platform and loaded-assembly flags, each computed once on first read through Lazy and
 * then cached for the process. Two flags check the operating system. Three flags scan the assembly
 * names in the current AppDomain. The last flag combines two of those scans.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace CoreLib {
	public static class PluginSite {
		private static Lazy<bool> reasonEnabled = new Lazy<bool>(() => RuntimeInformation.IsOSPlatform(OSPlatform.Windows));
		private static Lazy<bool> previousAddress = new Lazy<bool>(() => RuntimeInformation.IsOSPlatform(OSPlatform.Linux));
		/// <summary>
		/// Only assemblies loaded at the moment of first access are scanned, so assemblies loaded
		/// later never change the result.
		/// </summary>
		private static Lazy<bool> dataMap = new Lazy<bool>(() => AppDomain.CurrentDomain.GetAssemblies().Any(assembly => DomainLayout.RegisterCommand(assembly.GetName().Name, EditorOptions.RegisterCommand(158015))));
		private static Lazy<bool> categoryEnabled = new Lazy<bool>(() => AppDomain.CurrentDomain.GetAssemblies().Any(assembly => DomainLayout.RegisterCommand(assembly.GetName().Name, EditorOptions.RegisterCommand(158038))));
		private static Lazy<bool> lockCache = new Lazy<bool>(() => AppDomain.CurrentDomain.GetAssemblies().Any(assembly => DomainLayout.RegisterCommand(assembly.GetName().Name, EditorOptions.RegisterCommand(158061))));
		/// <summary>
		/// Evaluating this forces the dataMap and lockCache lazies as well.
		/// </summary>
		private static Lazy<bool> queryCollection = new Lazy<bool>(() => QuoteForm || InsertToolbar);

		public static bool RegisterCommand => reasonEnabled.Value;

		public static bool IncreaseConnection => previousAddress.Value;

		public static bool QuoteForm => dataMap.Value;

		public static bool ShowIcon => categoryEnabled.Value;

		public static bool InsertToolbar => lockCache.Value;

		public static bool SearchStore => queryCollection.Value;
	}
}
