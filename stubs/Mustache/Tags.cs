// Replaces the tag types of the mustache-sharp package (namespace Mustache, not served): what a caller
// subclasses to add its own inline tag, {{#name 'argument'}}, to a FormatCompiler.
using System.Collections.Generic;
using System.IO;

namespace Mustache
{
	public abstract class TagDefinition
	{
		protected TagDefinition(string tagName)
		{
			Name = tagName;
		}

		public string Name { get; }

		internal IEnumerable<TagParameter> Parameters
		{
			get { return GetParameters(); }
		}

		protected virtual IEnumerable<TagParameter> GetParameters()
		{
			return new TagParameter[0];
		}

		/// <summary>Writes the tag's text; arguments hold one value per parameter, by parameter name.</summary>
		public virtual void GetText(TextWriter writer, Dictionary<string, object> arguments, Scope context)
		{
		}
	}

	/// <summary>A tag without content or closing tag.</summary>
	public abstract class InlineTagDefinition : TagDefinition
	{
		protected InlineTagDefinition(string tagName)
			: base(tagName)
		{
		}
	}

	public class TagParameter
	{
		public TagParameter(string parameterName)
		{
			Name = parameterName;
			IsRequired = true;
		}

		public string Name { get; }

		public bool IsRequired { get; set; }

		/// <summary>The value passed when the template leaves an optional argument out.</summary>
		public object DefaultValue { get; set; }
	}

	/// <summary>The data in scope where a tag stands.</summary>
	public sealed class Scope
	{
		internal Scope(object source)
		{
			Source = source;
		}

		internal object Source { get; }
	}
}
