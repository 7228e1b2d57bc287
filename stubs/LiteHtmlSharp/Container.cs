// Replaces the LiteHtmlSharp package (not served). Stand-in for an HTML renderer that is not rebuilt:
// Render does no layout or drawing; it only offers each start tag of the markup to the element
// callbacks, as the renderer does before creating an element, and keeps an empty box for every
// element the host takes over, so a page host can run without a renderer.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace LiteHtmlSharp
{
	public class Container
	{
		private static readonly Regex StartTag = new Regex(@"<([A-Za-z][\w-]*)((?:""[^""]*""|'[^']*'|[^'"">])*)>");
		private static readonly Regex Attribute = new Regex(@"([^\s=/]+)\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]+))");

		public Container()
		{
			Document = new Document();
		}

		/// <summary>Asked with each tag name whether the host may create the element itself.</summary>
		public Func<string, bool> ShouldCreateElementCallback { get; set; }

		/// <summary>Given tag, newline-separated name=value attributes and the element's box; returns
		/// the host's element id, or 0 to leave the element to the renderer.</summary>
		public Func<string, string, ElementInfo, int> CreateElementCallback { get; set; }

		/// <summary>Raised with a link's address when an anchor is clicked; nothing is drawn to click here.</summary>
		public event Action<string> AnchorClicked { add { } remove { } }

		public Document Document { get; private set; }

		public void Render(string html)
		{
			Document = new Document();
			foreach (Match tag in StartTag.Matches(html ?? ""))
			{
				var name = tag.Groups[1].Value;
				if (ShouldCreateElementCallback == null || CreateElementCallback == null || !ShouldCreateElementCallback(name))
				{
					continue;
				}
				var attributes = new List<string>();
				foreach (Match attribute in Attribute.Matches(tag.Groups[2].Value))
				{
					attributes.Add(attribute.Groups[1].Value + "=" + attribute.Groups[2].Value + attribute.Groups[3].Value + attribute.Groups[4].Value);
				}
				var info = new ElementInfo();
				var id = CreateElementCallback(name, string.Join("\n", attributes), info);
				if (id != 0)
				{
					Document.Elements[id] = info;
				}
			}
		}
	}

	public class Document
	{
		internal readonly Dictionary<int, ElementInfo> Elements = new Dictionary<int, ElementInfo>();

		/// <summary>The box of an element the host created, or null when the last render had none with this id.</summary>
		public ElementInfo GetElementInfo(int id)
		{
			ElementInfo info;
			return Elements.TryGetValue(id, out info) ? info : null;
		}
	}

	/// <summary>An element's layout box; with no layout done it stays at 0,0 with no size.</summary>
	public class ElementInfo
	{
		public int PosX { get; set; }
		public int PosY { get; set; }
		public int Width { get; set; }
		public int Height { get; set; }
	}
}
