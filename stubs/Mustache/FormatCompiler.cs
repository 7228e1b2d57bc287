// Replaces FormatCompiler and Generator of the mustache-sharp package (namespace Mustache, not served).
// Keys ({{Host.Name}}, {{Now:yyyy-MM-dd}}), {{#if}}/{{#elif}}/{{#else}}, {{#each}} and {{#with}} are
// rendered by Handlebars.Net; registered inline tags are found and run here. As in mustache-sharp,
// newlines outside tags are dropped ({{#newline}} writes one), values are not HTML-encoded, and a key
// the data does not have throws KeyNotFoundException.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using HandlebarsDotNet;

namespace Mustache
{
	public sealed class FormatCompiler
	{
		// Quoted arguments may hold braces, so a tag ends at the first }} outside quotes.
		private static readonly Regex TagPattern = new Regex(@"\{\{((?:'[^']*'|[^'])*?)\}\}", RegexOptions.Singleline);
		private static readonly Regex KeyPattern = new Regex(@"^([_\w][_\w\d]*(?:\.[_\w][_\w\d]*)*)(,[+-]?\d+)?(:.*)?$", RegexOptions.Singleline);
		private static readonly Regex OpenPattern = new Regex(@"^#([_\w][_\w\d]*)(.*)$", RegexOptions.Singleline);
		private static readonly Regex ArgumentPattern = new Regex(@"'[^']*'|[^\s']+");
		private static readonly object KeyArgument = new object();

		private readonly Dictionary<string, TagDefinition> tags = new Dictionary<string, TagDefinition>();

		/// <summary>A leading '#' in the tag's name is its opening mark: "#attach" is written {{#attach ...}}.</summary>
		public void RegisterTag(TagDefinition definition, bool isTopLevel)
		{
			var name = definition.Name.TrimStart('#');
			if (tags.ContainsKey(name))
			{
				throw new ArgumentException("A tag named " + name + " is already registered.", nameof(definition));
			}
			tags.Add(name, definition);
		}

		public Generator Compile(string format)
		{
			if (format == null)
			{
				throw new ArgumentNullException(nameof(format));
			}
			var keys = new List<string[]>();
			var calls = new List<TagCall>();
			var template = new StringBuilder();
			var at = 0;
			foreach (Match tag in TagPattern.Matches(format))
			{
				template.Append(format.Substring(at, tag.Index - at).Replace(Environment.NewLine, ""));
				template.Append(Translate(tag.Groups[1].Value, keys, calls));
				at = tag.Index + tag.Length;
			}
			template.Append(format.Substring(at).Replace(Environment.NewLine, ""));

			var handlebars = Handlebars.Create(new HandlebarsConfiguration { NoEscape = true });
			handlebars.RegisterHelper("__key", (output, context, arguments) =>
			{
				var key = keys[Convert.ToInt32(arguments[0])];
				output.WriteSafeString(string.Format(CultureInfo.CurrentCulture, key[1], Found(arguments[1], key[0])));
			});
			handlebars.RegisterHelper("__tag", (output, context, arguments) =>
			{
				var call = calls[Convert.ToInt32(arguments[0])];
				var values = new Dictionary<string, object>();
				var next = 1;
				for (int i = 0; i < call.Names.Length; i++)
				{
					values[call.Names[i]] = call.Values[i] == KeyArgument ? Found(arguments[next++], call.Keys[i]) : call.Values[i];
				}
				var writer = new StringWriter(CultureInfo.CurrentCulture);
				call.Definition.GetText(writer, values, new Scope(context.Value));
				output.WriteSafeString(writer.ToString());
			});
			handlebars.RegisterHelper("__newline", (output, context, arguments) => output.WriteSafeString(Environment.NewLine));
			return new Generator(handlebars.Compile(template.ToString()));
		}

		/// <summary>Turns the text between {{ and }} into what Handlebars renders the same way.</summary>
		private string Translate(string body, List<string[]> keys, List<TagCall> calls)
		{
			var key = KeyPattern.Match(body);
			if (key.Success && key.Groups[1].Value != "else")
			{
				keys.Add(new[] { key.Groups[1].Value, "{0" + key.Groups[2].Value + key.Groups[3].Value + "}" });
				return "{{__key " + (keys.Count - 1) + " " + key.Groups[1].Value + "}}";
			}
			var open = OpenPattern.Match(body);
			if (!open.Success)
			{
				return body.StartsWith("#!") ? "" : "{{" + body + "}}";
			}
			var name = open.Groups[1].Value;
			switch (name)
			{
				case "else":
					return "{{else}}";
				case "elif":
					return "{{else if" + open.Groups[2].Value + "}}";
				case "newline":
					return "{{__newline}}";
			}
			TagDefinition definition;
			if (!tags.TryGetValue(name, out definition))
			{
				return "{{" + body + "}}";
			}

			var parameters = definition.Parameters.ToList();
			var given = ArgumentPattern.Matches(open.Groups[2].Value).Select(m => m.Value).ToList();
			if (given.Count > parameters.Count)
			{
				throw new FormatException("Wrong number of arguments passed to the " + name + " tag.");
			}
			var call = new TagCall { Definition = definition, Names = parameters.Select(p => p.Name).ToArray(), Values = new object[parameters.Count], Keys = new string[parameters.Count] };
			var paths = new StringBuilder();
			for (int i = 0; i < parameters.Count; i++)
			{
				decimal number;
				if (i >= given.Count)
				{
					if (parameters[i].IsRequired)
					{
						throw new FormatException("Wrong number of arguments passed to the " + name + " tag.");
					}
					call.Values[i] = parameters[i].DefaultValue;
				}
				else if (given[i].StartsWith("'"))
				{
					call.Values[i] = given[i].Substring(1, given[i].Length - 2);
				}
				else if (decimal.TryParse(given[i], NumberStyles.Number, CultureInfo.InvariantCulture, out number))
				{
					call.Values[i] = number;
				}
				else
				{
					call.Values[i] = KeyArgument;
					call.Keys[i] = given[i];
					paths.Append(' ').Append(given[i]);
				}
			}
			calls.Add(call);
			return "{{__tag " + (calls.Count - 1) + paths + "}}";
		}

		private static object Found(object value, string key)
		{
			if (value is UndefinedBindingResult)
			{
				throw new KeyNotFoundException("The key " + key + " could not be found.");
			}
			return value;
		}

		private class TagCall
		{
			public TagDefinition Definition;
			public string[] Names;
			public object[] Values;
			public string[] Keys;
		}
	}

	public sealed class Generator
	{
		private readonly HandlebarsTemplate<object, object> template;

		internal Generator(HandlebarsTemplate<object, object> template)
		{
			this.template = template;
		}

		public string Render(object source)
		{
			return template(source);
		}
	}
}
