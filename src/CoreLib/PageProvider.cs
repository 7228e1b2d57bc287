/*
 * Abstract source of templates and other files. Subclasses supply raw bundle bytes by name through
 * ShowIcon. This class maps paths to bundle names, caches one TemplateConverter per name, and
 * reads files from them as bytes or as trimmed UTF-8 text. A CloneStream handler may supply a
 * file's bytes before the bundle lookup, and SaveFunction reports each script generated from a
 * template. JoinCondition runs a template through a new BitmapList that uses this provider for
 * nested loads.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace CoreLib
{
	public abstract class PageProvider
	{
		public const string BundlePrefix = "BUNDLE://";
		public const string ExtensionPrefix = "extension://";
		public const string PngDataPrefix = "data:image/png;base64,";

		public event EventHandler<DeploymentAttribute> SaveFunction;

		public event EventHandler<PluginTree>          DisconnectCondition;

		public event EventHandler<BitmapSerializer>    CloneStream;

		/// <summary>
		/// Returns the named bundle's bytes, or null when there is none; ReduceControl takes null
		/// to mean not found.
		/// </summary>
		public abstract byte[] ShowIcon(string name);

		// Called when source text specifies to generate a new resource file
		public virtual void RegisterCommand(string path, List<TemplateDesigner> markers, string script) 
		{
			SaveFunction?.Invoke(this, new DeploymentAttribute() {reasonEnabled = path, ss = markers, previousAddress = script});
		}

		protected virtual void IncreaseConnection(PluginTree args)
		{
			DisconnectCondition?.Invoke(this, args);
		}

		protected virtual void QuoteForm(BitmapSerializer args)
		{
			CloneStream?.Invoke(this, args);
		}

		private bool compressAssets = true; // Always!
		protected Dictionary<string, TemplateConverter> localResources = new Dictionary<string, TemplateConverter>();

		/// <summary>
		/// Empties the cache so bundles are fetched again on next use.
		/// </summary>
		public void ProcessResource()
		{
			localResources.Clear();
		}

		/// <summary>
		/// Maps a path to a lowercase bundle name. A path starting with the fixed prefix (matched
		/// against the uppercased path) yields the text up to the first '/', so the prefix plus
		/// "Ui/icons/a.png" gives "ui". A path to an existing file yields its name without
		/// extension, and anything else yields an empty name.
		/// </summary>
		public string ReplaceNode(string path)
		{
			var name = string.Empty;

			if (path.ToUpper().StartsWith(EditorOptions.RegisterCommand(5238)))
			{
				path = path.Substring(EditorOptions.RegisterCommand(5238).Length);
				var dialogIndex = path.IndexOf('/');
				// A '/' at position 0 is not taken as a separator, so the whole remainder becomes
				// the name.
				if (dialogIndex > 0)
				{
					name = path.Substring(0, dialogIndex);
				}
				else
				{
					name = path;
				}
			}
			else if(File.Exists(path))
			{
				// might be full path to a file
				name = Path.GetFileNameWithoutExtension(path);
			}

			return name.ToLower();
		}

		public TemplateConverter ReduceControl(string path)
		{
			var name = ReplaceNode(path);
			TemplateConverter res = VectorLayout.reasonEnabled;

			// On a miss the bundle is loaded once and cached under its lowercase name, so later
			// paths into the same bundle reuse it.
			if (!localResources.TryGetValue(name, out res))
			{
				var bytes = ShowIcon(name);
				if (bytes == null)
				{
					// No bundle of that name: SearchProcess reports the path as not found.
					return null;
				}

                res = new TemplateConverter(name, bytes, compressAssets);

                localResources.Add(name, res);
			}

			return res;
        }

		public byte[] SearchProcess(string path)
		{
			// The null-conditional makes a missing bundle give null. A missing bundle and a
			// missing or empty file therefore raise the same error.
			var ptr = ReduceControl(path)?.DisconnectCondition(path);

			if (ptr == null || ptr.Length == 0)
				throw new SymbolScope(BitmapQueue.RegisterCommand(EditorOptions.RegisterCommand(6075), path));

			return ptr;
		}

		/// <summary>
		/// Handlers receive the path and may set sv and su to supply the bytes themselves.
		/// Otherwise the bundle lookup runs.
		/// </summary>
		public virtual byte[] InsertToolbar(string path)
		{
			if (CloneStream != null)
			{
				var args = new BitmapSerializer();
				args.reasonEnabled = path;
				args.sv = false;
				CloneStream(this, args);

				if (args.sv)
				{
					return args.su;
				}
			}

			return SearchProcess(path);
		}

		public string SelectEmulator(string path)
		{
			var ptr = InsertToolbar(path);
			if (ptr == null)
				throw new SymbolScope(BitmapQueue.RegisterCommand(EditorOptions.RegisterCommand(6075), path));

			var text = System.Text.Encoding.UTF8.GetString(ptr);
			// Strips byte-order marks and zero-width spaces from both ends of the decoded text.
			return text.Trim(new [] { '\uFEFF', '\u200B' });
		}
        
		public string JoinCondition(string path, Dictionary<string, object> data)
		{
            var script = SelectEmulator(path);

            var engine = new BitmapList();
            return engine.ReduceControl(path, script, data, this);
        }

		/// <summary>
		/// Reads two integers from a file whose path is built from name. Each line starting with
		/// one of two fixed prefixes sets its value, a later matching line overrides an earlier
		/// one, and a value never found stays 0.
		/// </summary>
		public void DetachForm(string name, out int firstValue, out int secondValue)
		{
			string filename = SelectEmulator(GroupManager.RegisterCommand(EditorOptions.RegisterCommand(6126), name, EditorOptions.RegisterCommand(6145)));

			string[] lines = filename.Split('\n');
			firstValue = 0;
			secondValue = 0;
				
			foreach(var line in lines)
			{
				if(line.StartsWith(EditorOptions.RegisterCommand(6172)))
				{
					firstValue = CloseOutline(line);
				}
				else if (line.StartsWith(EditorOptions.RegisterCommand(6183)))
				{
					secondValue=CloseOutline(line);
				}
			}
		}

		/// <summary>
		/// Parses the text after the first '='. TryParse allows surrounding whitespace, so "x=12\r"
		/// gives 12, while a missing '=' or an unparsable value gives 0.
		/// </summary>
		private int CloseOutline(string line)
		{
			int category = 0;

			var equals = line.IndexOf('=');
			if (equals >= 0)
			{
				var _ = int.TryParse(line.Substring(equals + 1), out category);
			}

			return category;
		}
	}
}
