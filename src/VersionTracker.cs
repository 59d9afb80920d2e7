/*
 * Compares the version recorded in a JSON file with the running version, runs registered upgrade
 * actions for each version step in between, and rewrites the file when something changed.
 * CheckVersion reads the file, asks RunUpdater whether an update happened, and defers the write
 * until the application quits. Version is a four-part number in which -1 marks an absent Build or
 * Revision. Updaters must be registered before CheckVersion, which sets the list to null when
 * done.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Welremex;

public static class VersionTracker
{
	private static List<(Version, Action)> versionUpdaters = new List<(Version, Action)>();

	public static Version Current
	{
		get { return VersionTrackerServer.CurrentVersion; }
	}

	public static void CheckVersion(string file, Version currentVersion)
	{
		// Stays 0.0.0.-1 when the file or its version node is missing, which the check below
		// treats as no usable data.
		Version detectedVersion = new Version(0, 0, 0, -1);
		JObject versionJSON = JSONHelper.DeserializeToToken(file, null) as JObject;
		if (versionJSON != null && versionJSON.TryGetValue<JObject>("version", out JObject versionNode))
		{
			detectedVersion = new Version(versionNode);
			Log.Write(string.Format("Detected version {0}, current: {1}", detectedVersion, currentVersion));
		}

		// Any 0.0 version, with the build ignored, restarts from an empty object; this also
		// replaces a null parse result.
		if (detectedVersion.IsSubVersionOf(0, 0, -1))
		{
			versionJSON = new JObject();
		}

		// Also rewrites when the file has no logs array; either way the logs restart empty.
		if (RunUpdater(detectedVersion, currentVersion) || !versionJSON.ContainsKey("logs"))
		{
			versionJSON.SetAs("version", currentVersion.ToJSON());
			versionJSON["logs"] = new JArray();
			Welremex.Application.StartAsyncQuitToComplete(() =>
			{
				// Serialization runs only at application quit and writes the versionJSON captured
				// here.
				JSONHelper.Serialize(file, versionJSON);
			});
		}

		versionUpdaters = null;
	}

	private static bool RunUpdater(Version active, Version desired)
	{
		if (desired == active)
		{
			return false;
		}
		// A downgrade runs no updaters but still reports a change, so the file records the current
		// version.
		if (desired < active)
		{
			return true;
		}
		// Runs each updater whose version lies in (active, desired], in registration order: going
		// from 1.2 to 1.4, updaters for 1.3 and 1.4 run and one for 1.2 does not.
		foreach ((Version version, Action update) in versionUpdaters)
		{
			if (version > active && version <= desired)
			{
				Log.Write("Checking version between active & desired: {0}", version);
				update?.Invoke();
			}
		}
		return true;
	}

	public static void RegisterUpdater(Version newVersion, Action update)
	{
		versionUpdaters.Add((newVersion, update));
	}

	public struct Version : IEquatable<Version>
	{
		private static char[] versionSplits = new char[] { '.' };

		public int Major;
		public int Minor;
		public int Build;
		public int Revision;

		public Version(int major, int minor, int build = -1, int revision = -1)
		{
			Major = major;
			Minor = minor;
			Build = build;
			Revision = revision;
		}

		public Version(JObject node)
		{
			Major = node.GetAsOrDefault("Major", 0);
			Minor = node.GetAsOrDefault("Minor", 0);
			Build = node.GetAsOrDefault("Build", -1);
			Revision = node.GetAsOrDefault("Revision", -1);
		}

		/// <summary>
		/// Parts absent from the string keep their defaults, parts past the fourth are ignored,
		/// empty parts such as in "1..2" are dropped, and a non-number part makes int.Parse throw.
		/// </summary>
		public Version(string version)
		{
			Major = 0;
			Minor = 0;
			Build = -1;
			Revision = -1;
			string[] parts = version.Split(versionSplits, StringSplitOptions.RemoveEmptyEntries);
			for (int i = 0; i < parts.Length && i < 4; i++)
			{
				this[i] = int.Parse(parts[i]);
			}
		}

		/// <summary>
		/// Indexes 0 to 3 map to Major, Minor, Build and Revision; any other index throws
		/// ArgumentOutOfRangeException.
		/// </summary>
		public int this[int i]
		{
			get
			{
				switch (i)
				{
					case 0:
						return Major;
					case 1:
						return Minor;
					case 2:
						return Build;
					case 3:
						return Revision;
					default:
						throw new ArgumentOutOfRangeException("i", i, "Index out of range for version");
				}
			}
			set
			{
				switch (i)
				{
					case 0:
						Major = value;
						return;
					case 1:
						Minor = value;
						return;
					case 2:
						Build = value;
						return;
					case 3:
						Revision = value;
						return;
					default:
						throw new ArgumentOutOfRangeException("i", i, "Index out of range for version");
				}
			}
		}

		public override string ToString()
		{
			// -1 marks an absent part, so 1.2 with no build prints "1.2".
			if (Revision >= 0)
			{
				return string.Format("{0}.{1}.{2}.{3}", Major, Minor, Build, Revision);
			}
			if (Build >= 0)
			{
				return string.Format("{0}.{1}.{2}", Major, Minor, Build);
			}
			return string.Format("{0}.{1}", Major, Minor);
		}

		public static bool TryParse(string str, out Version version)
		{
			// Unlike the string constructor, parts that are not parsed stay -1, so "3" yields
			// Major 3 and Minor -1.
			version = new Version(-1, -1, -1, -1);
			if (str == null || string.IsNullOrWhiteSpace(str))
			{
				return false;
			}
			string[] parts = str.Split(versionSplits, StringSplitOptions.RemoveEmptyEntries);
			if (parts == null || parts.Length == 0)
			{
				return false;
			}
			for (int i = 0; i < parts.Length && i < 4; i++)
			{
				if (int.TryParse(parts[i], out int number))
				{
					version[i] = number;
				}
				else
				{
					return false;
				}
			}
			return true;
		}

		public JObject ToJSON()
		{
			return new JObject
			{
				{ "Major", Major },
				{ "Minor", Minor },
				{ "Build", Build },
				{ "Revision", Revision }
			};
		}

		public int CompareTo(Version other)
		{
			int result = Major.CompareTo(other.Major);
			if (result != 0)
			{
				return result;
			}
			result = Minor.CompareTo(other.Minor);
			if (result != 0)
			{
				return result;
			}
			result = Build.CompareTo(other.Build);
			if (result != 0)
			{
				return result;
			}
			result = Revision.CompareTo(other.Revision);
			return result;
		}

		public bool Is(Version other)
		{
			return Is(other.Major, other.Minor, other.Build, other.Revision);
		}

		public bool Is(int major, int minor, int build = -1, int revision = -1)
		{
			return Major == major && Minor == minor && Build == build && Revision == revision;
		}

		public bool IsNewerThan(Version other)
		{
			return IsNewerThan(other.Major, other.Minor, other.Build);
		}

		/// <summary>
		/// Ignores Revision, and with equal Major and Minor returns false whenever either Build is
		/// -1, so 1.2.5 is not newer than 1.2.
		/// </summary>
		public bool IsNewerThan(int major, int minor, int build = -1)
		{
			if (Major > major)
			{
				return true;
			}
			if (Major < major)
			{
				return false;
			}
			if (Minor > minor)
			{
				return true;
			}
			if (Minor < minor)
			{
				return false;
			}
			if (Build == -1 || build == -1)
			{
				return false;
			}
			if (Build > build)
			{
				return true;
			}
			return false;
		}

		public bool IsSubVersionOf(Version other)
		{
			return IsSubVersionOf(other.Major, other.Minor, other.Build);
		}

		public bool IsSubVersionOf(int major, int minor, int build = -1)
		{
			// A build of -1 matches any Build.
			if (build == -1)
			{
				return Major == major && Minor == minor;
			}
			return Major == major && Minor == minor && Build == build;
		}

		public static bool operator ==(Version a, Version b)
		{
			return a.Is(b.Major, b.Minor, b.Build, b.Revision);
		}

		/// <summary>
		/// Compares part by part with -1 sorting below 0, so 1.2 is older than 1.2.0.
		/// </summary>
		public static bool operator >(Version a, Version b)
		{
			if (a.Major > b.Major)
			{
				return true;
			}
			if (a.Major < b.Major)
			{
				return false;
			}
			if (a.Minor > b.Minor)
			{
				return true;
			}
			if (a.Minor < b.Minor)
			{
				return false;
			}
			if (a.Build > b.Build)
			{
				return true;
			}
			if (a.Build < b.Build)
			{
				return false;
			}
			if (a.Revision > b.Revision)
			{
				return true;
			}
			return false;
		}

		public static bool operator !=(Version a, Version b)
		{
			return !(a == b);
		}

		public static bool operator >=(Version a, Version b)
		{
			return a > b || a == b;
		}

		public static bool operator <=(Version a, Version b)
		{
			return !(a > b);
		}

		public static bool operator <(Version a, Version b)
		{
			return a != b && !(a > b);
		}

		public override bool Equals(object obj)
		{
			return obj is Version && Equals((Version)obj);
		}

		public bool Equals(Version v)
		{
			return this == v;
		}

		public override int GetHashCode()
		{
			// Mixes all four parts, in line with ==, which compares all four.
			return 402653189 * Major ^ 805306457 * Minor ^ 201326611 * Build ^ 100663319 * Revision;
		}
	}
}
