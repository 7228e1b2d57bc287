using System.Collections.Generic;
using System;
using System.Dynamic;
using System.Threading;
using System.CodeDom.Compiler;
using Newtonsoft.Json;


namespace MetaUI
{
    public class MetaSettings
    {
        private SettingChangedHandler settingChanged;

        /// <summary>
        /// Adds and removes handlers lock-free, retrying the compare-exchange until no other thread
        /// changed the list in between.
        /// </summary>
        public event SettingChangedHandler SettingChangedEvent
        {
            add
            {
                SettingChangedHandler settingChangedHandler = this.settingChanged;
                SettingChangedHandler settingChangedHandler2;
                do
                {
                    settingChangedHandler2 = settingChangedHandler;
                    SettingChangedHandler value2 = (SettingChangedHandler)Delegate.Combine(settingChangedHandler2, value);
                    settingChangedHandler = Interlocked.CompareExchange<SettingChangedHandler>(ref this.settingChanged, value2, settingChangedHandler2);
                }
                while (settingChangedHandler != settingChangedHandler2);
            }
            remove
            {
                SettingChangedHandler settingChangedHandler = this.settingChanged;
                SettingChangedHandler settingChangedHandler2;
                do
                {
                    settingChangedHandler2 = settingChangedHandler;
                    SettingChangedHandler value2 = (SettingChangedHandler)Delegate.Remove(settingChangedHandler2, value);
                    settingChangedHandler = Interlocked.CompareExchange<SettingChangedHandler>(ref this.settingChanged, value2, settingChangedHandler2);
                }
                while (settingChangedHandler != settingChangedHandler2);
            }
        }

        public MetaSettings()
        {
            this.Root = new MetaSetting();
        }

        public MetaSettings(object source)
        {
            this.Root = new MetaSetting();
            this.Load(source);
        }

        public Dictionary<string, string> Aliases = new Dictionary<string, string>();

        public MetaSetting Root { get; set; }

		public event SettingChangedHandler OnChange
		{
			add
			{
				this.SettingChangedEvent += value;
			}
			remove
			{
				this.SettingChangedEvent -= value;
			}
		}

		/// <summary>
		/// A null source leaves the tree unchanged; otherwise existing children are dropped and
		/// rebuilt from the object's type and values.
		/// </summary>
		public void Load(object source)
		{
			bool flag = source == null;
			if (!flag)
			{
				this.Root.Children = null;
				this.Root.Name = source.GetType().Name;
				this.Root.Load(source.GetType(), source);
			}
		}

		/// <summary>
		/// Copying the delegate to a local first would avoid a race with a concurrent unsubscribe
		/// between the null check and the call.
		/// </summary>
		public void FireSettingChanged(MetaSetting setting)
		{
			bool flag = this.settingChanged != null;
			if (flag)
			{
				this.settingChanged(setting);
			}
		}

		public void Init()
		{
			this.Root.Init(this);
		}

		/// <summary>
		/// Nothing is written to the target when the tree has never been loaded.
		/// </summary>
		public void Save(object target)
		{
			bool flag = this.Root.Children != null;
			if (flag)
			{
				this.Root.Save(target);
			}
		}

		public void Rename(string name, string newName)
		{
		}

		public MetaSetting this[string path]
		{
			get
			{
				return this.GetSetting(path, null);
			}
		}

		public void DeleteAtIndex(string path, int index)
		{
			this.GetSetting(path, null).Children.RemoveAt(index);
		}

		/// <summary>
		/// Aliases apply only to absolute lookups; the first alias that prefixes the path, ignoring
		/// case, is swapped for its target. For example, alias "ui" to "Root.Window" turns
		/// "ui.Width" into "Root.Window.Width".
		/// </summary>
		public MetaSetting GetSetting(string path, MetaSetting relativeTo = null)
		{
			bool flag = relativeTo == null;
			if (flag)
			{
				foreach (KeyValuePair<string, string> keyValuePair in this.Aliases)
				{
					bool flag2 = path.StartsWith(keyValuePair.Key, StringComparison.InvariantCultureIgnoreCase);
					if (flag2)
					{
						// Only the leading alias key is replaced.
						path = (keyValuePair.Value + path.Substring(keyValuePair.Key.Length));
						break;
					}
				}
			}
			MetaSetting metaSetting = null;
			string[] array = path.Split(new char[]
			{
				'.'
			});
			MetaSetting metaSetting2 = (relativeTo == null) ? this.Root : relativeTo;
			// Walks one dotted segment per level; any missing segment makes the whole lookup
			// return null.
			for (int i = 0; i < array.Length; i++)
			{
				string text = array[i];
				metaSetting2 = metaSetting2.GetSetting(text);
				bool flag4 = metaSetting2 == null;
				if (flag4)
				{
					break;
				}
				bool flag5 = i == array.Length - 1;
				if (flag5)
				{
					metaSetting = metaSetting2;
				}
			}
			return metaSetting;
		}

		/// <summary>
		/// Appends the other tree's top-level nodes without deduplication, so same-named settings
		/// can appear twice and nodes are shared, not copied.
		/// </summary>
		public void Merge(MetaSettings other)
		{
			bool flag = other.Root == null || other.Root.Children == null;
			if (!flag)
			{
				bool flag2 = this.Root.Children == null;
				if (flag2)
				{
					this.Root.Children = new List<MetaSetting>();
				}
				foreach (MetaSetting item in other.Root.Children)
				{
					this.Root.Children.Add(item);
				}
			}
		}

		public string Serialize(bool formatted)
		{
			MetaSettings value = this;
			Formatting formatting;
			if (!formatted)
			{
				formatting = Formatting.None;
			}
			else
			{
				formatting = Formatting.Indented;
            }
			return JsonConvert.SerializeObject(value, formatting);
		}

		/// <summary>
		/// includeDefaults has no effect here.
		/// </summary>
		public static string Serialize(object source, bool includeDefaults = true, bool formatted = false)
		{
			MetaSettings metaSettings = new MetaSettings(source);
			return metaSettings.Serialize(formatted);
		}

		/// <summary>
		/// Init runs after deserializing so the restored settings get linked back to this
		/// container.
		/// </summary>
		public static MetaSettings Deserialize(string json)
		{
			MetaSettings metaSettings = JsonConvert.DeserializeObject<MetaSettings>(json);
			metaSettings.Init();
			return metaSettings;
		}
    }
}
