/*
 * A loader column set up entirely from a JSON settings object. The constructor reads the name,
 * captions, hint, alignment and QuoteForm from keys given by EditorOptions.RegisterCommand. It
 * creates and loads an ActivatorProvider only when the engine key holds text. IncreaseConnection
 * shows the stat value that an OptionsEditor holds for the stat definition named by Name. Compare
 * orders two editors by that same value.
 */
using System;
using System.IO.Compression;
using MetaUI;
using Newtonsoft.Json.Linq;
using Seldevel;
using Seldevel.Licensing;
using Seldevel.Model;
using Seldevel.Settings;

namespace CoreLib
{
    /// <summary>
    /// Статистика
    /// </summary>
    public class DirectoryHelper : DiskLoader
    {
        private JObject settings;
        private readonly ActivatorProvider engine;
        private string statDefName;
        private bool hasEngine;

        public DirectoryHelper(JObject setting)
        {
            Settings = setting;
            Name = setting.Value<string>(EditorOptions.RegisterCommand(2339));
            Caption = setting.Value<string>(EditorOptions.RegisterCommand(70555));
            MenuCaption = setting.Value<string>(EditorOptions.RegisterCommand(70570));
            Hint = setting.Value<string>(EditorOptions.RegisterCommand(70593));
            CanChangeVisible = true;
            SizeAbility = 1.5f;
            Visible = false;
            // A missing or unparsable alignment falls back to AssemblyDictionary.dataMap.
            if (Enum.TryParse(setting.Value<string>(EditorOptions.RegisterCommand(70602)), out
                AssemblyDictionary align))
            {
                Align = align;
            }
            else
            {
                Align = AssemblyDictionary.dataMap;
            }

            // Without text under this key, no engine is created and Engine stays null.
            hasEngine = !string.IsNullOrEmpty(setting.Value<string>(EditorOptions.RegisterCommand(70613)));

            // Parses with the current culture; a missing or invalid value gives 50.
            QuoteForm = float.TryParse(setting.Value<string>(EditorOptions.RegisterCommand(6172)), out float value) ?
                value :
                50f;

            if (hasEngine)
            {
                engine = new ActivatorProvider(null, null, false);
                Engine.CloneStream(Settings.Value<string>(EditorOptions.RegisterCommand(70613)));
            }
        }

        [Setting] public JObject Settings { get { return settings; } set { settings = value; } }

        [MetaSettingIgnore] public ActivatorProvider Engine { get { return engine; } }

        [MetaSettingIgnore] public string StatDefName { get { return statDefName; } set { statDefName = value; } }

        public override string IncreaseConnection(OptionsEditor options)
        {
            if (options?.Stats != null)
            {
                // Looks up the stat definition named by Name and reads that stat from options;
                // both a null value and absent Stats give an empty string.
                object v = options?.Stats[options?.Stats?.StatDefs[Name]];
                if (v != null)
                {
                    return v.ToString();
                }
                return "";
            }
            return "";
        }

        /// <summary>
        /// Null values sort first: both null gives 0, a null x gives -1 and a null y gives 1. The
        /// type of xv picks the comparison and yv is cast to match. Any type other than double or
        /// string throws, with the type in the message.
        /// </summary>
        public override int Compare(OptionsEditor x, OptionsEditor y)
        {
            object xv = x?.Stats?[x?.Stats?.StatDefs?[Name]];
            object yv = y?.Stats?[y?.Stats?.StatDefs?[Name]];
            if ((xv == null) && (yv == null))
            {
                return 0;
            }
            if (xv == null)
            {
                return -1;
            }

            if (yv == null)
            {
                return 1;
            }

            if (xv is double)
            {
                return Nullable.Compare((double?)xv, (double?)yv);
            }

            if (xv is string)
            {
                // yv as string gives null for a non-string, and string.Compare ranks null before
                // any string.
                return string.Compare(xv as string, yv as string);
            }

            throw new Exception(
                string.Format(EditorOptions.RegisterCommand(70518), xv.GetType()));
        }
    }
}
