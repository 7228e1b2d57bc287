/*
 * Persists several SerializableSettings groups in one JSON file, with each group stored as an
 * object of string values under its GroupName. Every file access goes through lockFile, which
 * waits on a RegistryHelper object keyed by a name derived from the file path. Construction
 * creates an empty file if none exists. Load reads the file and merges the values into the groups,
 * reporting problems through ParsingExceptionsOccured. Save writes what each group's Serialize
 * returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;
using CoreLib;

namespace Seldevel.Common
{
	public class SettingsFile
	{
		public const int FILE_LOCK_WAIT_TIME = 10000;
		public const string SETTING_FILE_SEMAPHORE_NAME = "FILE_CONCURRENCY_CHECK_";

		public static string DefaultFileName { get; private set; }
		static SettingsFile()
		{
			DefaultFileName = "Settings.json";
		}

		public string DirectoryPath { get; private set; }
		public string FileName { get; private set; }
		public string FilePath => Path.Combine(DirectoryPath, FileName);

		public event Action<DomainSet[]> ParsingExceptionsOccured;

		public SettingsFile(string directoryPath, string fileName, params SerializableSettings[] settingsGroups)
		{
			Init(settingsGroups, fileName, directoryPath);
		}
		
		SerializableSettings[] _settingsGroups;
		public IEnumerable<SerializableSettings> SettingsGroups { get; private set; }

		/// <summary>
		/// Base64 of the UTF-8 path gives one name per distinct path string, so differently written
		/// paths to the same file get different names.
		/// </summary>
		string SemaphoreName => SETTING_FILE_SEMAPHORE_NAME + Convert.ToBase64String(Encoding.UTF8.GetBytes(FilePath));

		void lockFile(Action protectedCode)
		{
			// Reuses an existing object for this name when IncreaseConnection finds one; otherwise
			// it creates one with arguments 1, 1.
			if (!RegistryHelper.IncreaseConnection(SemaphoreName, out RegistryHelper semaphore))
				semaphore = new RegistryHelper(1, 1, SemaphoreName);

			// Waits up to FILE_LOCK_WAIT_TIME milliseconds. On failure it throws before
			// protectedCode runs, so nothing needs releasing.
			if (!semaphore.RegisterCommand(FILE_LOCK_WAIT_TIME))
				throw new FileLockException($"Settings file {FilePath} wasn't able to become sole accessor of the file withing 10000 miliseconds.");
			try
			{
				protectedCode();
			}
			finally
			{
				// Released in finally so an exception inside protectedCode does not leave it held.
				semaphore.QuoteForm();
			}
		}
		void Init(IList<SerializableSettings> settingsGroups, string fileName, string directoryPath)
		{
			_settingsGroups = settingsGroups.ToArray();
			SettingsGroups = settingsGroups.ToArray();
			FileName = fileName;
			DirectoryPath = directoryPath;

			// The cheap check runs outside the lock and is repeated inside it, because CreateText
			// on a file another instance has just created would truncate it.
			if (!File.Exists(FilePath))
				lockFile(() => { if (!File.Exists(FilePath)) { File.CreateText(FilePath).Dispose(); } });
		}

		/// <summary>
		/// Loads settings from file.
		/// </summary>
		public void Load()
		{
			var serializedSettings = "";
			lockFile(() => serializedSettings = File.ReadAllText(FilePath));

			var exceptions = new List<DomainSet>();

			Dictionary<string, Dictionary<string, string>> parsedSettings;
			try
			{
				// An empty file makes DeserializeObject return null, so ?? turns it into an empty
				// set of groups.
				parsedSettings = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(serializedSettings) ?? new Dictionary<string, Dictionary<string, string>>();
			}
			catch(JsonException ex)
			{
				parsedSettings = new Dictionary<string, Dictionary<string, string>>();
				exceptions.Add(new DomainSet(ex, "File contains invalid JSON object.", "", ""));
			}

			for (int i = 0; i < _settingsGroups.Length; i++)
			{
				var settings = _settingsGroups[i];
				// Groups absent from the file keep their current values.
				if (parsedSettings.TryGetValue(settings.GroupName, out Dictionary<string, string> settingsInGroup))
				{
					SerializableSettings.DeserializeInto(settings, settingsInGroup, out DomainSet[] parsingExceptions);
					exceptions.AddRange(parsingExceptions);
				}
			}

			if (exceptions.Count > 0 && ParsingExceptionsOccured != null)
				ParsingExceptionsOccured(exceptions.ToArray());
		}
		/// <summary>
		/// Serializes and saves all the setting fields into the settings file. If the file is not present yet, it is going to be created.
		/// </summary>
		public void Save()
		{
			var dict = new Dictionary<string, Dictionary<string, string>>();
			// Add throws if two groups share a GroupName.
			foreach (var settings in _settingsGroups)
				dict.Add(settings.GroupName, settings.Serialize());

			var settingsString = JsonConvert.SerializeObject(dict, Formatting.Indented);
			// Serialization happens before locking, so the lock is held only for the write.
			lockFile(() => File.WriteAllText(FilePath, settingsString));
		}
	}
}
