/*
 * Reads and writes a world's worldconfig.json, which holds the world type and one entry per mod
 * the world has seen, with its last known version and enabled flag. SelectWorldMods loads the
 * file, matches each installed mod to an entry through GetEntry, keeps only the enabled mods and
 * writes the file back. Enabled is the value stored on disk and EnabledNew is the working copy:
 * Deserialize copies Enabled into EnabledNew, and Serialize copies it back.
 */
using static ModLoader;

using Newtonsoft.Json;

using Welremex;
using Welremex.Helpers;
using Shared.Options;
using Steamworks;

using System;
using System.Collections.Generic;
using System.IO;

namespace Shared
{
	public class WorldConfigFile
	{
		/// <summary>
		/// Values stored in WorldType; the multiplayer converter reads these same values when it
		/// switches a save between singleplayer and multiplayer.
		/// </summary>
		public const int WorldTypeEither = 0;
		public const int WorldTypeSingleplayer = 1;
		public const int WorldTypeMultiplayer = 2;

		public int WorldType;

		public List<Entry> ModConfigEntries;

		public class Entry
		{
			public string ModName;
			public string ModVersionLastKnown;
			public ulong WorkshopID;
			public bool Enabled;
			[JsonIgnore]
			public bool EnabledNew;
		}

		public enum EGetEntryResult
		{
			Unknown,
			Error,
			Success,
			VersionChange,
			NewInstall,
			Missing,
		}

		public EGetEntryResult GetEntry(ModLoadingState.ModInfoFile file, ModInfoJSONContent.ModDescription mod, bool addIfMissing, out Entry entry)
		{
			if (ModConfigEntries != null)
			{
				// A match here needs both the workshop ID and the name to agree; without a valid
				// ID, or with no match, the next loop takes the first entry with the same name.
				if (file.ModID != PublishedFileId_t.Invalid)
				{
					for (int i = 0; i < ModConfigEntries.Count; i++)
					{
						if (ModConfigEntries[i].WorkshopID == file.ModID.m_PublishedFileId && string.Equals(ModConfigEntries[i].ModName, mod.name))
						{
							entry = ModConfigEntries[i];
							// A match overwrites the stored WorkshopID with the file's current ID,
							// so an entry found by name alone is bound to whatever ID the mod has
							// now.
							entry.WorkshopID = file.ModID.m_PublishedFileId;
							return Found(entry.ModVersionLastKnown, mod.version);
						}
					}
				}
				for (int i = 0; i < ModConfigEntries.Count; i++)
				{
					if (string.Equals(ModConfigEntries[i].ModName, mod.name))
					{
						entry = ModConfigEntries[i];
						entry.WorkshopID = file.ModID.m_PublishedFileId;
						return Found(entry.ModVersionLastKnown, mod.version);
					}
				}
			}
			else
			{
				// This runs even when addIfMissing is false, so a config with a null list leaves
				// with an empty one.
				ModConfigEntries = new List<Entry>();
			}

			if (!addIfMissing)
			{
				entry = null;
				return EGetEntryResult.Missing;
			}

			// The "---" version marks an entry that has not run yet; if it does not parse, later
			// lookups report NewInstall until Serialize stores a real version.
			entry = new Entry
			{
				ModName = mod.name,
				Enabled = false,
				EnabledNew = false,
				ModVersionLastKnown = "---",
				WorkshopID = file.ModID.m_PublishedFileId,
			};

			ModConfigEntries.Add(entry);
			return EGetEntryResult.NewInstall;
		}

		private static EGetEntryResult Found(string lastKnownVersion, string installedVersion)
		{
			// Two parsable versions that differ give VersionChange and equal ones give Success;
			// any other unparsable string is logged and gives Error.
			if (!VersionTracker.Version.TryParse(lastKnownVersion, out var lastKnown))
			{
				if (lastKnownVersion == "---")
				{
					return EGetEntryResult.NewInstall;
				}
				else
				{
					Log.WriteWarning("Could not parse version " + lastKnownVersion + " correctly.");
					return EGetEntryResult.Error;
				}
			}
			if (!VersionTracker.Version.TryParse(installedVersion, out var installed))
			{
				if (installedVersion == "---")
				{
					return EGetEntryResult.Missing;
				}
				else
				{
					Log.WriteWarning("Could not parse version " + installedVersion + " correctly.");
					return EGetEntryResult.Error;
				}
			}
			if (installed != lastKnown)
			{
				return EGetEntryResult.VersionChange;
			}
			return EGetEntryResult.Success;
		}

		public void RemoveEntry(Entry entry)
		{
			if (ModConfigEntries != null)
			{
				ModConfigEntries.Remove(entry);
			}
		}

		/// <summary>
		/// The mods the world in worldFolder loads its files from. Its worldconfig.json (made for a new world with the
		/// world type of the network type) gets an entry per mod found: a new install is enabled, a version change is
		/// logged, and a mod whose entry is disabled is left out. The file is written back with the versions found.
		/// </summary>
		public static ModLoadingState SelectWorldMods(ModLoadingState state, string worldFolder, EServerNetworkType networkType)
		{
			// A missing file yields a fresh config: Singleplayer maps to type 1 and any other
			// network type maps to 2.
			WorldConfigFile config = Deserialize(worldFolder) ?? new WorldConfigFile { WorldType = networkType == EServerNetworkType.Singleplayer ? WorldTypeSingleplayer : WorldTypeMultiplayer };
			ModLoadingState enabled = new ModLoadingState();
			foreach (var (file, mod) in state.ModDescriptions)
			{
				switch (config.GetEntry(file, mod, addIfMissing: true, out Entry entry))
				{
					case EGetEntryResult.NewInstall:
						Log.Write("Mod {0} {1} is new to this world and enabled", mod.name, mod.version);
						entry.EnabledNew = true;
						break;
					case EGetEntryResult.VersionChange:
						Log.Write("Mod {0} changed from version {1} to {2} since this world last ran", mod.name, entry.ModVersionLastKnown, mod.version);
						break;
				}
				// This check runs for every result, so a mod the world already knows loads only if
				// its stored Enabled flag was true.
				if (entry.EnabledNew)
				{
					enabled.ModDescriptions.Add((file, mod));
				}
				else
				{
					Log.Write("Mod {0} is disabled for this world", mod.name);
				}
			}
			config.Serialize(state, worldFolder, updateLastKnownVersions: true);
			return enabled;
		}

		public static WorldConfigFile Deserialize(string worldFolder)
		{
			string file = worldFolder + "/worldconfig.json";
			if (!File.Exists(file))
			{
				return null;
			}
			WorldConfigFile result = JSONHelper.Deserialize<WorldConfigFile>(file);
			if (result.ModConfigEntries != null)
			{
				foreach (Entry item in result.ModConfigEntries)
				{
					item.EnabledNew = item.Enabled;
				}
			}
			return result;
		}

		public void Serialize(ModLoadingState state, string worldPath, bool updateLastKnownVersions)
		{
			string path = worldPath + "/worldconfig.json";
			IOHelper.CreateDirectoryFromFile(path);
			foreach (var (file, mod) in state.ModDescriptions)
			{
				// The lookup does not add entries, so a mod with no entry is skipped and nothing
				// is created here.
				EGetEntryResult result = GetEntry(file, mod, addIfMissing: false, out var entry);
				if (entry != null)
				{
					// An entry is dropped only when it is disabled and the installed version is
					// the "---" placeholder.
					if (!entry.EnabledNew && result == EGetEntryResult.Missing)
					{
						RemoveEntry(entry);
					}
					else if (updateLastKnownVersions)
					{
						entry.ModVersionLastKnown = mod.version;
					}
				}
			}
			if (ModConfigEntries != null)
			{
				foreach (Entry item in ModConfigEntries)
				{
					item.Enabled = item.EnabledNew;
				}
			}
			JSONHelper.Serialize(path, this);
		}
	}
}
