/*
 * Generates NPC names from first-name and surname lists that are filled by "addNames" and
 * "overrideNames" JSON files. GetName and GetNameLoading fill one shared context, fire the
 * OnGenerateNPCName callback, and return whatever result that leaves. OnGenerateNPCName picks a
 * random first name. Outside loading, it gives NPCs recruited close together in the same colony a
 * shared surname, tracked in NameStates. Patches are read asynchronously at assembly load and
 * applied in AfterItemTypesDefined.
 */
using System.Collections.Generic;

using Welremex;

using Newtonsoft.Json.Linq;

using static ModLoader;
using ModLoaderInterfaces;

using UnityEngine;
using Random = Welremex.Random;

namespace NPC
{
	public class NPCNames :
		IOnAssemblyLoaded,
		IModCallbackConsumer,
		IAfterItemTypesDefined,
		IOnGenerateNPCName
	{
		public static int UpdateSendRadius = 60;
		public static int NameLengthMax = 200;

		public static List<string> FirstNames = new List<string>(10);

		public static List<string> Surnames = new List<string>(10);

		public static AsyncPatchLoader<IPatch> NamesPatches = new AsyncPatchLoader<IPatch>();

		/// <summary>
		/// Surname batches, one per colony, each dropped once it expires or reaches BatchMax.
		/// </summary>
		private List<NameState> NameStates = new List<NameState>();

		private class NameState
		{
			public Colony OwnerColony;
			public double LastRecruit;
			public int BatchCount;
			public int SurNameIndex;
			public static double Timeout = 0.5;//0.1 would be 6 minutes, but conservatively defaulting to half an hour
			public static int BatchMax = 5;

			/// <summary>
			/// Compares hours since the last recruit with Timeout. With a last recruit at 10.0, the
			/// batch is still valid at 10.4 and expires at 10.5.
			/// </summary>
			public bool IsStillValid
			{
				get
				{
					return (TimeCycle.TotalHours - LastRecruit) < Timeout;
				}
			}
		}

		/// <summary>
		/// A single instance reused by every call, so a result must be read before the next name
		/// request overwrites it.
		/// </summary>
		private static readonly NamingContext CachedContext = new NamingContext();
		public class NamingContext
		{
			public bool IsLoading;
			public string Result;
			public Colony NPCColony;
			public NPCID NPCID;
		}
		public static string GetName(Colony colony, NPCID id)
		{
            CachedContext.Result = null;
            CachedContext.NPCColony = colony;
            CachedContext.NPCID = id;
			CachedContext.IsLoading = false;

			ModLoader.Callbacks.OnGenerateNPCName.Invoke(CachedContext);

			return CachedContext.Result;
		}
		public static string GetNameLoading(Colony colony, NPCID id)
		{
            CachedContext.Result = null;
            CachedContext.NPCColony = colony;
            CachedContext.NPCID = id;
			CachedContext.IsLoading = true;
			
			ModLoader.Callbacks.OnGenerateNPCName.Invoke(CachedContext);

			return CachedContext.Result;
		}

		/// <summary>
		/// Without first names the result is a random surname or an empty string; without surnames
		/// it is the first name alone; otherwise it is "first surname".
		/// </summary>
		public void OnGenerateNPCName(NamingContext context)
		{
			if (FirstNames.Count == 0)
			{
				context.Result = Surnames.Count == 0 ? "" : Surnames[Random.Next(Surnames.Count)];
				return;
			}

			string firstName = FirstNames[Random.Next(FirstNames.Count)];

			if (Surnames.Count == 0)
			{
				context.Result = firstName;
				return;
			}

			int surIndex = -1;
            
			if (context.IsLoading)
			{
				//Skip expensive sorting search during loading. Sorting is caused per colony, so this will almost always pass
				surIndex = Random.Next(Surnames.Count);
			}
			else
			{
				//reverse iteration so we can remove old expired entries
				for (int i = NameStates.Count - 1; i >= 0; i--)
				{
					// Expired batches from any colony are purged on the way, and the loop stops at
					// the newest live batch of this colony.
					NameState state = NameStates[i];
					if (!state.IsStillValid)
					{
						NameStates.RemoveAt(i);
						continue;
					}

					if (state.OwnerColony != context.NPCColony)
					{
						continue;
					}

					if (surIndex < 0)
					{
						surIndex = state.SurNameIndex;
					}

					// A new batch starts at 1, and a use that finds the count equal to BatchMax
					// still uses the surname, then removes the batch. So with BatchMax 5, six NPCs
					// in a row share the surname and the seventh gets a new one.
					if (state.BatchCount++ == NameState.BatchMax)
					{
						NameStates.RemoveAt(i);
						break;//terminal for batching prevention, and for garbage collection
					}

					//this confirms the branch is alive so we don't have to purge it next evaluation
					state.LastRecruit = TimeCycle.TotalHours;
					break;
				}

				// No live batch for this colony: a random surname is chosen and a new batch is
				// started with it.
				if (surIndex < 0)
				{
					surIndex = Random.Next(Surnames.Count);
					NameStates.Add(new NameState()
					{
						BatchCount = 1,
						LastRecruit = TimeCycle.TotalHours,
						OwnerColony = context.NPCColony,
						SurNameIndex = surIndex,
					});
				}
			}


			string surname = Surnames[surIndex];

			context.Result = firstName + " " + surname;
		}

		/// <summary>
		/// An add patch appends only non-empty arrays. An override patch replaces a list whenever
		/// its array is not null, so an empty array clears that list.
		/// </summary>
		[ModLoader.ModCallbackProvidesFor("welremex.server.endloadcolonies")]
		public void AfterItemTypesDefined()
		{
			NamesPatches.Consume(delegate(IPatch patch)
			{
				if (patch is AddNamesPatch addPatch)
				{
					if (addPatch.FirstNames != null && addPatch.FirstNames.Length > 0)
					{
						FirstNames.AddRange(addPatch.FirstNames);
					}

					if (addPatch.Surnames != null && addPatch.Surnames.Length > 0)
					{
						Surnames.AddRange(addPatch.Surnames);
					}

					return;
				}

				if (patch is OverrideNamesPatch overridePatch)
				{
					if (overridePatch.FirstNames != null)
					{
						FirstNames = new List<string>(overridePatch.FirstNames);
					}

					if (overridePatch.Surnames != null)
					{
						Surnames = new List<string>(overridePatch.Surnames);
					}

					return;
				}
			});
		}

		/// <summary>
		/// Registers the two JSON handlers. Each handler only queues a deferred load, so the file
		/// is deserialized inside the async patch loader.
		/// </summary>
		public void OnAssemblyLoaded(string path)
		{
			//We don't need to wait for while any GetNPC is able to be called
			RegisterJSONFileHandler("addNames", delegate (string _path, int patchNumber, JObject node)
			{
				NamesPatches.AddPatchAsync(delegate
				{
					return new AddNamesPatch(patchNumber, JSONHelper.Deserialize<NamesJSON>(_path));
				});
			});

			//We don't need to wait for while any GetNPC is able to be called
			RegisterJSONFileHandler("overrideNames", delegate (string _path, int patchNumber, JObject node)
			{
				NamesPatches.AddPatchAsync(delegate
				{
					return new OverrideNamesPatch(patchNumber, JSONHelper.Deserialize<NamesJSON>(_path));
				});
			});
		}

		public struct NamesJSON
		{
			public string[] firstNames;
			public string[] surnames;
		}

		public class AddNamesPatch : IPatch
		{
			public AddNamesPatch(int index, NamesJSON json)
			{
				Index = index;
				FirstNames = json.firstNames;
				Surnames = json.surnames;
			}

			public int Index { get; }
			public string[] FirstNames { get; }
			public string[] Surnames { get; }
		}

		public class OverrideNamesPatch : IPatch
		{
			public OverrideNamesPatch(int index, NamesJSON json)
			{
				Index = index;
				FirstNames = json.firstNames;
				Surnames = json.surnames;
			}

			public int Index { get; }
			public string[] FirstNames { get; }
			public string[] Surnames { get; }
		}
	}
}
