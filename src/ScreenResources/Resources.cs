using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace ScreenResources
{
	// Screen resources (stylesheets, pages, licence texts) embedded in this assembly, read as UTF-8
	// text by their manifest resource name.
	internal static class Resources
	{
		private static readonly Assembly assembly = typeof(Resources).Assembly;

		// Names of the resources that start with the prefix; each one can be passed to GetString.
		internal static IEnumerable<string> GetResourceEntries(string prefix)
		{
			return assembly.GetManifestResourceNames()
				.Where(name => name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
				.OrderBy(name => name, StringComparer.Ordinal)
				.ToArray();
		}

		// The text of the named resource, or null when there is none.
		internal static string GetString(string name, bool ignoreCase)
		{
			var comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
			var resourceName = assembly.GetManifestResourceNames().FirstOrDefault(n => string.Equals(n, name, comparison));
			if (resourceName == null)
				return null;

			using (var reader = new StreamReader(assembly.GetManifestResourceStream(resourceName)))
			{
				return reader.ReadToEnd();
			}
		}
	}
}
