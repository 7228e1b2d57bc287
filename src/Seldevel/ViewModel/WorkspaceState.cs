/*
 * Saves and finds per-squad workspace layouts as JSON files. A WorkspaceState pairs a squad's Guid
 * and description with a layout JObject. Save writes the state to "<SquadGuid>.json" in a
 * directory. FindForSquad and CopyWorkspaceForSquadToCorrupted read every file in a directory
 * through FromJson and match on SquadGuid, so a file is found by its contents, not by its name.
 * FromJson is tolerant: member errors are swallowed and a document without a Layout member becomes
 * the layout itself.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using Seldevel.Persistence;

namespace Seldevel.ViewModel
{
    public class WorkspaceState
    {
        public WorkspaceState()
        {
        }

        public string SquadGuid { get; set; }
        public string SquadDescription { get; set; }
        public JObject Layout { get; set; }

        /// <summary>
        /// Marks each error as handled so one bad member does not abort the rest; the result may
        /// then be partial or null.
        /// </summary>
        static void DeserializationErrorHandler (object sender, Newtonsoft.Json.Serialization.ErrorEventArgs args)
        {
            args.ErrorContext.Handled = true;
        }

        /// <summary>
        /// Returns null when the serializer yields null. When Layout is missing, the whole document
        /// is taken as the layout: {"a":1} gives Layout {"a":1} and a null SquadGuid. If that parse
        /// fails, Layout stays null.
        /// </summary>
        public static WorkspaceState FromJson(string json)
        {
            var jss = new JsonSerializerSettings() { Error = DeserializationErrorHandler };
            var res = JsonConvert.DeserializeObject<WorkspaceState>(json, jss);
            if (res != null)
            {
                if (res.Layout == null)
                {
                    try
                    {
                        res.Layout = JObject.Parse(json);
                    }
                    catch 
                    {
                    }
                }
            }
            return res;
        }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }

        /// <summary>
        /// Throws NullReferenceException if squad is null; the Guid is kept in its default string
        /// form, which FindForSquad compares against.
        /// </summary>
        public static WorkspaceState Create(ISquad squad, JObject layout)
        {
            var ws = new WorkspaceState();
            ws.SquadGuid = squad.Guid.ToString();
            ws.SquadDescription = squad.Description;
            ws.Layout = layout;
            return ws;
        }

        /// <summary>
        /// Returns the first match in Directory.GetFiles order, or null. A file that fails to read
        /// or parse goes to exHandler and the scan goes on, so exHandler must be non-null whenever
        /// a file can fail.
        /// </summary>
        public static WorkspaceState FindForSquad(ISquad squad, string workspaceDirectory, Action<Exception> exHandler)
        {
            if (!Directory.Exists(workspaceDirectory))
                return null;

            if (squad == null)
                return null;

            var fileNames = Directory.GetFiles(workspaceDirectory);
            for (int i = 0; i < fileNames.Length; i++)
            {
                var f = fileNames[i];
                try
                {
                    var txt = File.ReadAllText(f);
                    var ws = WorkspaceState.FromJson(txt);
                    if (ws?.SquadGuid == squad.Guid.ToString())
                        return ws;
                }
                catch (Exception ex)
                {
                    exHandler(ex);
                }
            }
            return null;
        }

        /// <summary>
        /// Keeps overwriting squadFile, so the last matching file is copied. Every exception is
        /// swallowed, including File.Copy refusing to overwrite an existing copy.
        /// </summary>
        public static void CopyWorkspaceForSquadToCorrupted(ISquad squad, string workspaceDirectory, string corruptDirectory)
        {
            try
            {
                if (squad == null)
                    return;

                if (!Directory.Exists(corruptDirectory))
                    Directory.CreateDirectory(corruptDirectory);

                var fileNames = Directory.GetFiles(workspaceDirectory);
                var squadFile = string.Empty;
                foreach(var f in fileNames)
                {
                    var txt = File.ReadAllText(f);
                    var ws = WorkspaceState.FromJson(txt);
                    if (ws?.SquadGuid == squad.Guid.ToString())
                        squadFile = f;
                }
                if (string.IsNullOrEmpty(squadFile))
                    return;
                var dest = Path.Combine(corruptDirectory, Path.GetFileName(squadFile));
                File.Copy(squadFile, dest);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Overwrites any earlier file for the same squad; a null SquadGuid gives a file named
        /// ".json".
        /// </summary>
        public void Save(string workspaceDirectory)
        {
            var json = ToJson();

            var p = Path.Combine(workspaceDirectory, SquadGuid + ".json");

            Directory.CreateDirectory(workspaceDirectory);
            File.WriteAllText(p, json);
        }
    }
}
