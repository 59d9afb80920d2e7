/*
 * Keeps every registered area job in three in-memory indexes (by numeric index, by owning colony,
 * and by coarse region cell), plus area job definitions looked up by string identifier and by a
 * numeric index that is persisted in the world database. New jobs come in through CreateNewAreaJob
 * and stored ones through LoadAreaJobs and TryRegisterLoadedJob. Both routes meet in
 * RegisterAreaJob, which uses the region index to reject overlapping areas before writing the job
 * into all three indexes and telling the colony's job finder. RemoveJob undoes each index, deletes
 * the database row and resends highlights. Save writes back only dirty jobs. SendData builds a
 * highlight packet for a player from whatever the OnSendAreaHighlights callbacks gather. A
 * definition must be registered before jobs of its type can be created or loaded; the nested
 * AreaJobPatches turns queued JSON files into farm definitions once item types are defined.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Chatting;
using static ModLoader;
using NetworkUI;
using Newtonsoft.Json.Linq;
using NPC;
using Welremex;
using Welremex.JSON;
using Welremex.Threading;
using Recipes;
using Shared;
using Shared.Networking;

namespace Jobs
{
    /// <summary>
    /// Purely static registry: the dictionaries and counters declared further down are its only
    /// state, and every method below reads or changes them directly.
    /// </summary>
    [ModLoader.ModManager]
    public static class AreaJobTracker
    {
        /// <summary>
        /// Chooses which job finder notification RegisterAreaJob sends: Loaded calls
        /// RegisterJobLoaded and Created calls RegisterJobAdded.
        /// </summary>
        public enum ERegisterType
        {
            Loaded,
            Created
        }

        /// <summary>
        /// Persists only jobs that are both dirty and valid, and returns without doing anything
        /// when no save manager exists yet.
        /// </summary>
        public static void Save()
        {
            ISaveManager manager = ServerManager.SaveManager;
            if (manager == null)
            { 
                return;
            }
            var worldSQL = manager.WorldDataBase;
            

            #region Save the area jobs

            // A job that is dirty but invalid is skipped and keeps its dirty flag, so it is looked
            // at again on the next Save.
            foreach (Jobs.IAreaJob areaJob in AreaJobTracker.jobsByIndex.Values)
            {
                if (areaJob.IsDirty && areaJob.IsValid)
                {
                    // The flag is cleared before the write, so a job marked dirty again later is
                    // picked up by a later Save.
                    areaJob.IsDirty = false;
                    worldSQL.SaveAreaJob(areaJob);
                }
              
            }

            #endregion Save the area jobs
        }

        /// <summary>
        /// Reads every stored job and registers it as Loaded. Jobs that fail registration (invalid
        /// or overlapping) are only collected during the loop. Their rows are deleted after the
        /// database enumeration has finished, never while it is still being read.
        /// </summary>
        public static void LoadAreaJobs()
        {
            // Created lazily, so a load with no bad rows allocates nothing and skips the delete
            // pass.
            List<Jobs.AreaJobIndex> areaJobIndicesToRemove = null;
            var enumerable =
                ServerManager.SaveManager.WorldDataBase.LoadAreaJobs();
            foreach (IAreaJob areaJob in enumerable)
            {
                if (!AreaJobTracker.TryRegisterLoadedJob(areaJob))
                {
                    // mark the index of the job as stale, since it's invalid, so we can delete it after loading is done
                    if (areaJobIndicesToRemove == null)
                    {
                        areaJobIndicesToRemove = new List<AreaJobIndex>();
                    }
                    areaJobIndicesToRemove.Add(areaJob.AreaJobIndex);
                }
            }
            if (areaJobIndicesToRemove != null && areaJobIndicesToRemove.Count > 0)
            {
                Welremex.Log.WriteWarning(string.Format("Deleting {0} invalid/overlapping area jobs from the database...", areaJobIndicesToRemove.Count));
                foreach (Jobs.AreaJobIndex areaJobIndex in areaJobIndicesToRemove)
                {
                    ServerManager.SaveManager.WorldDataBase.DeleteAreaJob(areaJobIndex);
                }
            }
        }

        /// <summary>
        /// Removes every job the colony owns, then resends highlights. RemoveJob itself shrinks the
        /// colony's list and can remove its dictionary entry, so the loop walks a separate copy
        /// instead of the live list. With N jobs the owners get N updates from RemoveJob plus this
        /// final one.
        /// </summary>
        public static void ClearAreas(Colony colony)
        {
            if (AreaJobTracker.jobsByColony.TryGetValue(colony, out List<IAreaJob> areaJobList))
            {
                // jobListCache is a shared scratch list; it is cleared first so leftovers from an
                // earlier call are not removed twice.
                jobListCache.Clear();
                jobListCache.Add<IAreaJob>(areaJobList);
                for (int i = jobListCache.Count - 1; i >= 0; i--)
                {
                    AreaJobTracker.RemoveJob(jobListCache[i]);
                }
            }
            // Runs even when the colony had no jobs, so its connected owners still get a fresh
            // highlight packet.
            SendData(colony);
        }

        /// <summary>
        /// Gives each definition a stable numeric index. On the first call the persisted
        /// identifier-to-index mapping is loaded and the counter moves past its highest value: a
        /// stored maximum of 7 makes the next new index 8. An identifier already mapped keeps its
        /// stored number, so saved jobs, which record the numeric type, resolve to the same
        /// definition after a restart. Registering the same identifier again replaces the
        /// definition in both lookup maps.
        /// </summary>
        public static void RegisterAreaJobDefinition(IAreaJobDefinition definition)
        {
            // this is a bit odd, but since all holes have to be loaded and populated first
            // load/populate the holes in one logic pass, after the types have been loaded
            if (AreaJobTracker.jobDefinitionsMapping.Count == 0)
            {
                // If the database holds no mappings the count stays 0, so this extraction is tried
                // again on the next registration.
                ServerManager.SaveManager.WorldDataBase.ExtractAreaTypeMapping(AreaJobTracker.jobDefinitionsMapping);
                if (AreaJobTracker.jobDefinitionsMapping.Count > 0)
                    AreaJobTracker.nextJobDefinitionIndex = AreaJobTracker.jobDefinitionsMapping.Values.Max() + 1;
            }
            // An unknown NPC type only produces a warning; the definition is still registered.
            if (!NPCType.NPCTypes.ContainsKey(definition.UsedNPCType))
                Log.WriteWarning("AreaJobDefinition " + definition.Identifier + " registered with invalid npctype");
            if (AreaJobTracker.jobDefinitionsMapping.TryGetValue(definition.Identifier, out int index))
            {
                definition.IdentifierIndex = new AreaJobDefinitionIndex(index);
            }
            else
            {
                // New identifiers get a fresh index, which is recorded both in memory and in the
                // database so later sessions reuse it.
                definition.IdentifierIndex = AreaJobTracker.AllocateNextAreaJobDefinitionIndex();
                AreaJobTracker.jobDefinitionsMapping[definition.Identifier] = definition.IdentifierIndex.Value;
                ServerManager.SaveManager.WorldDataBase.InsertAreaTypeMapping(definition.Identifier, definition.IdentifierIndex);
            }
            AreaJobTracker.jobDefinitionsByIdentifier[definition.Identifier] = definition;
            AreaJobTracker.jobDefinitionsByIndex[definition.IdentifierIndex.Value] = definition;
        }

        public static IAreaJob CreateNewAreaJob(
            string identifier,
            Colony colony,
            Vector3Int min,
            Vector3Int max)
        {
            // Convenience overload for definitions that need no extra arguments; args reaches the
            // job as null.
            return CreateNewAreaJob(
                identifier: identifier,
                args: null,
                colony: colony,
                min: min,
                max: max);
        }

        /// <summary>
        /// Returns null when the colony is null, the identifier has no registered definition (this
        /// case is logged), or registration fails because the job is invalid or overlaps another
        /// area. A rejected job never entered the indexes, so it is torn down here with OnRemove,
        /// and with Dispose when it is an IAreaJob3. Anything definition.CreateAreaJob does before
        /// returning has already happened by the time the overlap check runs.
        /// </summary>
        public static IAreaJob CreateNewAreaJob(
            string identifier,
            JObject args,
            Colony colony,
            Vector3Int min,
            Vector3Int max)
        {
            if (colony is null)
            {
                return null;
            }

            if (AreaJobTracker.jobDefinitionsByIdentifier.TryGetValue(identifier, out IAreaJobDefinition definition))
            {
                IAreaJob newJob = definition.CreateAreaJob(
                    owner: colony,
                    min: min,
                    max: max);
                
                // Only jobs implementing IAreaJobSubArguments receive args, and they must cope
                // with a null value from the shorter overload.
                if (newJob is IAreaJobSubArguments extraArgs)
                {
                    extraArgs.SetArgument(args);
                }

                if (RegisterAreaJob(newJob, ERegisterType.Created))
                {
                    // Marked dirty so the next Save writes the new job to the database.
                    newJob.IsDirty = true;
                    return newJob;
                }

                newJob.OnRemove();

                if (newJob is IAreaJob3 newJob3)
                {
                    newJob3.Dispose();
                }
            }
            else
            {
                Log.WriteError("Unregistered area job definition: {0}", identifier);
            }

            return null;
        }

        /// <summary>
        /// Linear probe from the counter past occupied keys. For example, with nextJobIndex 5 and
        /// indices 5 and 6 in use, it returns 7 and leaves the counter at 8. The counter never
        /// moves back, so indices freed by RemoveJob below it are not handed out again during this
        /// session.
        /// </summary>
        public static AreaJobIndex AllocateNextAreaJobIndex()
        {
            while (AreaJobTracker.jobsByIndex.ContainsKey(AreaJobTracker.nextJobIndex))
                AreaJobTracker.nextJobIndex++;
            return new AreaJobIndex(AreaJobTracker.nextJobIndex++);
        }

        /// <summary>
        /// Same probe for definition indices; it checks only jobDefinitionsByIndex, and relies on
        /// RegisterAreaJobDefinition having already raised the counter above every persisted
        /// mapping.
        /// </summary>
        public static AreaJobDefinitionIndex AllocateNextAreaJobDefinitionIndex()
        {
            while (AreaJobTracker.jobDefinitionsByIndex.ContainsKey(AreaJobTracker.nextJobDefinitionIndex))
                AreaJobTracker.nextJobDefinitionIndex++;
            return new AreaJobDefinitionIndex(AreaJobTracker.nextJobDefinitionIndex++);
        }

        /// <summary>
        /// A false result makes LoadAreaJobs delete the job's database row, so an invalid or
        /// overlapping stored job is dropped for good.
        /// </summary>
        public static bool TryRegisterLoadedJob(IAreaJob job)
        {
            if (job == null || !job.IsValid)
                return false;
            if (RegisterAreaJob(job, ERegisterType.Loaded))
                return true;
            return false;
        }

        /// <summary>
        /// Rebuilds one stored job: its numeric type selects the definition, the colony is looked
        /// up by id, and the definition creates the job object. An unregistered type returns null
        /// and is warned about only once per process.
        /// </summary>
        public static IAreaJob LoadAreaJob(
            AreaJobIndex job_index,
            AreaJobDefinitionIndex job_type,
            Vector3Int min,
            Vector3Int max,
            ColonyID colony_id,
            NPCID? npc_id,
            JObject miscToken)
        {
            if (AreaJobTracker.jobDefinitionsByIndex.TryGetValue(job_type.Value, out IAreaJobDefinition areaJobDefinition))
            {
                Colony colony = ServerManager.ColonyTracker.Get(colony_id);
                IAreaJob areaJob = areaJobDefinition.LoadAreaJob(colony, min, max, npc_id, miscToken);
                if (areaJob != null)
                {
                    // Keeps the stored index so that RegisterAreaJob reuses it instead of
                    // allocating a new one.
                    areaJob.AreaJobIndex = job_index;
                }
                return areaJob;
            }
            if (!AreaJobTracker.WarnedAreaJobLoadFail)
            {
                AreaJobTracker.WarnedAreaJobLoadFail = true;
                Log.WriteWarning("Ran into an areajob with an unregistered type; legacy things or missing mods?");
            }
            return null;
        }

        /// <summary>
        /// Used by RegisterAreaJob as the AreaCondition; job is an already tracked area and pair
        /// holds the candidate's (source, allowed) types, passed by ref through the generic search
        /// so no lambda capture is needed. It returns true (blocking) when either side does not
        /// allow the other's source type, so both sides must accept each other. Jobs not
        /// implementing IAreaJob2 count as source Job and allowed Construction.
        /// </summary>
        private static bool OverlapDisallowed(IAreaJob job, ref (EAreaOverlapType, EAreaOverlapType) pair)
        {
            EAreaOverlapType newSource, newAllowed;
            if (job is IAreaJob2 newJob)
            {
                newSource = newJob.OverlapTypeSource;
                newAllowed = newJob.OverlapTypeAllowed;
            }
            else
            {
                newSource = EAreaOverlapType.Job;
                newAllowed = EAreaOverlapType.Construction;
            }

            var (oldSource, oldAllowed) = pair;

            return !AreaOverlap.IsAllowed(oldAllowed, newSource) || !AreaOverlap.IsAllowed(newAllowed, oldSource);
        }

        /// <summary>
        /// Registers a newly created job. The job should have its AreaJobIndex set if re-registering after loading.
        /// </summary>
        /// <param name="job">Job to register</param>
        /// <param name="registerType"></param>
        /// <returns>True is area is registered, else false</returns>
        public static bool RegisterAreaJob(IAreaJob job, ERegisterType registerType)
        {
            // A null or invalid job is refused before any index is touched.
            if (job is null || !job.IsValid)
            {
                return false;
            }

            Vector3Int min = job.Minimum;
            Vector3Int max = job.Maximum;

            // Compile an AreaOverlap params used for our chosen presets:
            // - Source type
            // - Allowed overlap type
            (EAreaOverlapType, EAreaOverlapType) newOverlap =
                job is IAreaJob2 newJob
                    ? (newJob.OverlapTypeSource, newJob.OverlapTypeAllowed)
                    : (EAreaOverlapType.Job, EAreaOverlapType.Construction);

            // Stops at the first tracked area that both intersects the bounds and fails the
            // two-way overlap rule. With no connected players the rejection is only logged;
            // otherwise the message goes to the owners of the job's colony group. For a newly
            // created job the logged ID is still the default value, because indices are allocated
            // only after this check.
            if (ExistingAreaAt<(EAreaOverlapType, EAreaOverlapType)>(min, max, OverlapDisallowed, ref newOverlap, out IAreaJob foundJob))
            {
                if (Players.ConnectedPlayers.Count == 0)
                {
                    Log.WriteError(string.Format("Area at {0} to {1}, ID {2} overlaps with job at {3} to {4}, ID {5}. Rejecting area.", (object) min, (object) max, (object) job.AreaJobIndex.Value, (object) foundJob.Minimum, (object) foundJob.Maximum, (object) foundJob.AreaJobIndex.Value));
                    return false;
                }
                Chat.Send(job.Owner.ColonyGroup.Owners, string.Format("Area not made; overlaps with area owned by colony {0} from {1} to {2}", (object) foundJob.Owner.Name, (object) foundJob.Minimum, (object) foundJob.Maximum), EChatSendOptions.Default);
                return false;
            }
            // Loaded jobs carry their stored index; created jobs get one only here, so rejected
            // creations do not use up indices.
            if (job.AreaJobIndex.IsDefault)
                job.AreaJobIndex = AreaJobTracker.AllocateNextAreaJobIndex();
            // The indexer overwrites any job already held under this index without a warning.
            AreaJobTracker.jobsByIndex[job.AreaJobIndex.Value] = job;
            if (!AreaJobTracker.jobsByColony.TryGetValue(job.Owner, out List<IAreaJob> jobList))
            {
                jobList = new List<IAreaJob>();
                AreaJobTracker.jobsByColony[job.Owner] = jobList;
            }
            jobList.Add(job);
            // The job is added to every region cell its bounds touch, so a job spanning two cells
            // lies in both lists; the search and removal methods rely on walking the same cells.
            Vector3Int regionMin = min.ToRegion();
            Vector3Int regionMax = max.ToRegion();
            for (int index1 = regionMin.x; index1 <= regionMax.x; ++index1)
            {
                for (int index2 = regionMin.y; index2 <= regionMax.y; ++index2)
                {
                    for (int index3 = regionMin.z; index3 <= regionMax.z; ++index3)
                    {
                        Vector3Int pos = new Vector3Int(index1, index2, index3);
                        if (!AreaJobTracker.jobsByPosition.TryGetValue(pos, out List<IAreaJob> jobList2))
                        {
                            jobList2 = new List<IAreaJob>();
                            AreaJobTracker.jobsByPosition[pos] = jobList2;
                        }
                        jobList2.Add(job);
                    }
                }
            }
            // Only jobs that also implement IJob and have an owner are passed to that owner's job
            // finder.
            if (job is IJob ijob && ijob.Owner != null)
            {
                switch (registerType)
                {
                    case ERegisterType.Loaded:
                        ijob.Owner.JobFinder.RegisterJobLoaded(ijob);
                        break;
                    case ERegisterType.Created:
                        ijob.Owner.JobFinder.RegisterJobAdded(ijob);
                        break;
                }
            }
            return true;
        }

        /// <summary>
        /// Answers only whether any tracked area intersects the box; the found job is discarded.
        /// </summary>
        public static bool ExistingAreaAt(Vector3Int min, Vector3Int max)
        {
            return ExistingAreaAt(min, max, out IAreaJob foundJob);
        }

        /// <summary>
        /// A single position is checked as a one-block box whose minimum and maximum are both pos.
        /// </summary>
        public static bool ExistingAreaAt(Vector3Int pos)
        {

            return ExistingAreaAt(pos, pos, out IAreaJob foundJob);
        }
        public static bool ExistingAreaAt(Vector3Int pos, out IAreaJob foundJob)
        {

            return ExistingAreaAt(pos, pos, out foundJob);
        }
        /// <summary>
        /// Walks every region cell the box touches, tests exact bounds intersection, then the
        /// filter, and returns the first job passing both. A job spanning several cells may be
        /// tested more than once, which does not change a first-match result.
        /// </summary>
        public static bool ExistingAreaAt<T>(Vector3Int min, Vector3Int max, AreaCondition<T> filter, ref T context, out IAreaJob foundJob)
        {
            BoundsInt existingJobBounds3 = new BoundsInt(min, max);
            Vector3Int regionMin = min.ToRegion();
            Vector3Int regionMax = max.ToRegion();
            for (int x = regionMin.x; x <= regionMax.x; ++x)
            {
                for (int y = regionMin.y; y <= regionMax.y; ++y)
                {
                    for (int z = regionMin.z; z <= regionMax.z; ++z)
                    {
                        if (jobsByPosition.TryGetValue(new Vector3Int(x, y, z), out List<IAreaJob> jobs))
                        {
                            for (int index = 0; index < jobs.Count; ++index)
                            {

                                IAreaJob job = jobs[index];
                                BoundsInt existingJobBounds2 = new BoundsInt(job.Minimum, job.Maximum);
                                if (BoundsInt.Intersects(existingJobBounds3, existingJobBounds2)
                                    && filter(job, ref context))
                                {

                                    foundJob = job;
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            foundJob = null;
            return false;
        }

        /// <summary>
        /// Same search with a plain Func filter, for callers that can capture their state in a
        /// lambda.
        /// </summary>
        public static bool ExistingAreaAt(Vector3Int min, Vector3Int max, Func<IAreaJob, bool> filter, out IAreaJob foundJob)
        {
            BoundsInt existingJobBounds3 = new BoundsInt(min, max);
            Vector3Int regionMin = min.ToRegion();
            Vector3Int regionMax = max.ToRegion();
            for (int x = regionMin.x; x <= regionMax.x; ++x)
            {
                for (int y = regionMin.y; y <= regionMax.y; ++y)
                {
                    for (int z = regionMin.z; z <= regionMax.z; ++z)
                    {
                        if (jobsByPosition.TryGetValue(new Vector3Int(x, y, z), out List<IAreaJob> jobs))
                        {
                            for (int index = 0; index < jobs.Count; ++index)
                            {

                                IAreaJob job = jobs[index];
                                BoundsInt existingJobBounds2 = new BoundsInt(job.Minimum, job.Maximum);
                                if (BoundsInt.Intersects(existingJobBounds3, existingJobBounds2)
                                    && filter(job))
                                {

                                    foundJob = job;
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            foundJob = null;
            return false;
        }
        /// <summary>
        /// Unfiltered variant: any tracked area whose bounds intersect the box counts as a hit.
        /// </summary>
        public static bool ExistingAreaAt(Vector3Int min, Vector3Int max, out IAreaJob foundJob)
        {
            BoundsInt existingJobBounds3 = new BoundsInt(min, max);
            Vector3Int regionMin = min.ToRegion();
            Vector3Int regionMax = max.ToRegion();
            for (int x = regionMin.x; x <= regionMax.x; ++x)
            {
                for (int y = regionMin.y; y <= regionMax.y; ++y)
                {
                    for (int z = regionMin.z; z <= regionMax.z; ++z)
                    {
                        if (jobsByPosition.TryGetValue(new Vector3Int(x, y, z), out List<IAreaJob> jobs))
                        {
                            for (int index = 0; index < jobs.Count; ++index)
                            {
                                BoundsInt existingJobBounds2 = new BoundsInt(jobs[index].Minimum, jobs[index].Maximum);
                                if (BoundsInt.Intersects(existingJobBounds3, existingJobBounds2))
                                {
                                    foundJob = jobs[index];
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            foundJob = null;
            return false;
        }
        /// <summary>
        /// Collects every intersecting job instead of stopping at the first. The caller's list is
        /// cleared first and reused. The Contains check stops a job that spans several region cells
        /// from being added once per cell.
        /// </summary>
        public static bool ExistingAreaAt(Vector3Int min, Vector3Int max, List<IAreaJob> foundJobs)
        {
            BoundsInt bounds1 = new BoundsInt(min, max);
            foundJobs.Clear();
            Vector3Int regionMin = min.ToRegion();
            Vector3Int regionMax = max.ToRegion();
            for (int x = regionMin.x; x <= regionMax.x; ++x)
            {
                for (int y = regionMin.y; y <= regionMax.y; ++y)
                {
                    for (int z = regionMin.z; z <= regionMax.z; ++z)
                    {
                        if (jobsByPosition.TryGetValue(new Vector3Int(x, y, z), out List<IAreaJob> jobs))
                        {
                            for (int index = 0; index < jobs.Count; ++index)
                            {
                                BoundsInt bounds2 = new BoundsInt(jobs[index].Minimum, jobs[index].Maximum);
                                if (BoundsInt.Intersects(bounds1, bounds2) && !foundJobs.Contains(jobs[index]))
                                    foundJobs.Add(jobs[index]);
                            }
                        }
                    }
                }
            }
            return foundJobs.Count > 0;
        }

        /// <summary>
        /// Must walk exactly the cells used at registration, so a job's Minimum and Maximum must
        /// not change while it is tracked; otherwise the wrong cells are visited, errors are logged
        /// and the old entries stay behind.
        /// </summary>
        private static void RemovePositionalTrackingArea(IAreaJob job)
        {
            Vector3Int regionMin = job.Minimum.ToRegion();
            Vector3Int regionMax = job.Maximum.ToRegion();
            for (int index1 = regionMin.x; index1 <= regionMax.x; ++index1)
            {
                for (int index2 = regionMin.y; index2 <= regionMax.y; ++index2)
                {
                    for (int index3 = regionMin.z; index3 <= regionMax.z; ++index3)
                    {
                        Vector3Int pos = new Vector3Int(index1, index2, index3);
                        if (AreaJobTracker.jobsByPosition.TryGetValue(pos, out List<IAreaJob> jobList))
                        {
                            if (!jobList.Remove(job))
                                Log.WriteError("Unexpected removal of job that was untracked ({0} -> {1})", job.Minimum, job.Maximum);
                            // Empty cell lists are removed so jobsByPosition only holds cells that
                            // still contain jobs.
                            if (jobList.Count == 0)
                                AreaJobTracker.jobsByPosition.Remove(pos);
                        }
                        else
                            Log.WriteError("Unexpected removal of job that was untracked ({0} -> {1})", job.Minimum, job.Maximum);
                    }
                }
            }
        }

        /// <summary>
        /// Looks up by the raw integer key, the same key RegisterAreaJob stores under.
        /// </summary>
        public static bool TryGetArea(AreaJobIndex index, out IAreaJob area)
        {
            return jobsByIndex.TryGetValue(index.Value, out area);
        }

        /// <summary>
        /// An unknown index or a player who does not own the job's colony yields false, and nothing
        /// is removed.
        /// </summary>
        public static bool TryRemoveJobRequest(Players.Player player, int areaJobIndex)
        {
            if (!AreaJobTracker.jobsByIndex.TryGetValue(areaJobIndex, out IAreaJob areaJob))
            {
                return false;
            }

            if (!player.OwnsColony(areaJob.Owner.ColonyID))
            {
                return false;
            }
            AreaJobTracker.RemoveJob(areaJob);
            return true;
        }

        /// <summary>
        /// Undoes RegisterAreaJob in order: region cells, then the colony list (dropping the colony
        /// entry once it is empty), then the index map together with the database row, then the job
        /// finder. After that it calls OnRemove, resends highlights to the owners and disposes
        /// IAreaJob3 jobs last, since the earlier steps still read the job's fields. Each missing
        /// entry is logged and the remaining steps still run.
        /// </summary>
        public static void RemoveJob(IAreaJob job)
        {
            RemovePositionalTrackingArea(job);
            if (AreaJobTracker.jobsByColony.TryGetValue(job.Owner, out List<IAreaJob> jobList))
            {
                int index = -1;
                // removing in reverse order is likely faster/more common since most jobs are placed and removed in an order
                for (int i = jobList.Count - 1; i >= 0; i--)
                {
                    // Reference comparison, so a job type with its own Equals cannot cause a
                    // different entry to be removed.
                    if (ReferenceEquals(jobList[i], job))
                    {
                        index = i;
                        break;
                    }
                }
                if (index >= 0)
                    jobList.RemoveAt(index);
                else
                    Log.WriteError("Unexpected removal of job that was untracked ({0} -> {1})", job.Minimum, job.Maximum);
                if (jobList.Count == 0)
                    AreaJobTracker.jobsByColony.Remove(job.Owner);
            }
            else
                Log.WriteError("Unexpected removal of job that was untracked ({0} -> {1})", job.Minimum, job.Maximum);
            // The database row is deleted only when the index entry existed, so a job never
            // tracked here leaves the stored row alone.
            if (AreaJobTracker.jobsByIndex.Remove(job.AreaJobIndex.Value))
            {
                ServerManager.SaveManager.WorldDataBase.DeleteAreaJob(job.AreaJobIndex);
            }

            else
                Log.WriteError($"Failed to remove job by index: { job.AreaJobIndex} index, type { job.Definition.Identifier}");

            if (job is IJob ijob && ijob.Owner != null)
                ijob.Owner.JobFinder.RemoveJob(ijob);
            job.OnRemove();
            // Sent after every index update, so the resent highlights no longer include this job.
            SendData(job.Owner);
            if (job is IAreaJob3 job3)
                job3.Dispose();

        }


        /// <summary>
        /// Filter for the generic ExistingAreaAt: return true to accept the area as a match. The
        /// ref context carries caller state, such as RegisterAreaJob's overlap pair, without a
        /// closure.
        /// </summary>
        public delegate bool AreaCondition<T>(IAreaJob area, ref T context);

        /// <summary>
        /// Snapshot of one job's display data; SendData writes its fields in declaration order,
        /// apart from the NPC type being reduced to its Type number.
        /// </summary>
        public struct AreaHighlight {
            public AreaJobIndex AreaJobIndex;
            public Vector3Int Minimum;
            public Vector3Int Maximum;
            public EAreaMeshType MeshType;
            public EServerAreaType AreaType;
            public bool TriggerLimitsUI;
            public NPCType? AssociatedNPCType;
            public EAreaOverlapType OverlapTypeSource;
            public EAreaOverlapType OverlapTypeAllowed;

            public AreaHighlight(IAreaJob job)
            {
                this.AreaJobIndex = job.AreaJobIndex;
                this.Minimum = job.Minimum;
                this.Maximum = job.Maximum;
                this.MeshType = job.Definition.AreaTypeMesh;
                this.AreaType = job.Definition.AreaType;
                // True only for jobs that provide a crafting config index or use instance tools.
                this.TriggerLimitsUI = job is IJobCraftingConfigIndexProvider || job is IJobInstanceToolsUser;
                // Always holds a value; an invalid NPC type is replaced by a default NPCType, so
                // this constructor never leaves SendData's -1 case.
                this.AssociatedNPCType = new NPCType?(job.Definition.UsedNPCType.IsValid ? job.Definition.UsedNPCType : new NPCType());

                // Isn't optional, but must be initialized
                if (job is IAreaJob2 job2)
                {
                    this.OverlapTypeSource = job2.OverlapTypeSource;
                    this.OverlapTypeAllowed = job2.OverlapTypeAllowed;
                }
                else
                {
                    this.OverlapTypeSource = EAreaOverlapType.Job;
                    this.OverlapTypeAllowed = EAreaOverlapType.Construction;
                }
            }

        }

        public static readonly Dictionary<string, IAreaJobDefinition> jobDefinitionsByIdentifier = new Dictionary<string, IAreaJobDefinition>();
        /// <summary>
        /// Keyed by the numeric definition index that saved jobs store; LoadAreaJob resolves types
        /// through it.
        /// </summary>
        public static readonly Dictionary<int, IAreaJobDefinition> jobDefinitionsByIndex = new Dictionary<int, IAreaJobDefinition>();
        /// <summary>
        /// Mirror of the persisted identifier-to-index table; it can hold identifiers whose
        /// definitions are not registered in this session.
        /// </summary>
        public static readonly Dictionary<string, int> jobDefinitionsMapping = new Dictionary<string, int>();
        /// <summary>
        /// Starts at 1, so in a world with no stored mappings the first definition gets index 1.
        /// </summary>
        private static int nextJobDefinitionIndex = 1;
        
        /// <summary>
        /// Per-colony job lists; RemoveJob removes a colony's entry once its list is empty.
        /// </summary>
        public static readonly Dictionary<Colony, List<IAreaJob>> jobsByColony = new Dictionary<Colony, List<IAreaJob>>();
        public static readonly Dictionary<int, IAreaJob> jobsByIndex = new Dictionary<int, IAreaJob>();
        /// <summary>
        /// Keyed by region coordinates produced by ToRegion, not by block positions.
        /// </summary>
        private static readonly Dictionary<Vector3Int, List<IAreaJob>> jobsByPosition = new Dictionary<Vector3Int, List<IAreaJob>>();
        private static int nextJobIndex = 1;

        /// <summary>
        /// Scratch list reused by ClearAreas to avoid allocating on every call.
        /// </summary>
        private static List<IAreaJob> jobListCache = new List<IAreaJob>();

        /// <summary>
        /// Runs after item types are defined and after NPC types have loaded, so
        /// RegisterAreaJobDefinition can check UsedNPCType. Every loaded mod type that carries the
        /// attribute directly (inherited attributes do not count) and implements IAreaJobDefinition
        /// is built with its parameterless constructor. A failure for one type is logged and the
        /// rest still register.
        /// </summary>
        [ModLoader.ModCallback(ModLoader.EModCallbackType.AfterItemTypesDefined, "areajobs.insertattributed")]
        [ModLoader.ModCallbackDependsOn("welremex.server.loadnpctypes")]
        [ModLoader.ModDocumentation("Finds & registers areajobdefs marked AreaJobDefinitionAutoLoaderAttribute")]
        private static void RegisterAutoDefs()
        {
            foreach (Type type in ModLoader.LoadedMods
                .Where(mod => mod.HasAssembly)
                .SelectMany(mod => mod.LoadedAssemblyTypes)
                .Where(type => type != null && type.IsDefined(typeof (AreaJobDefinitionAutoLoaderAttribute), false))
                .Where(type => typeof (IAreaJobDefinition).IsAssignableFrom(type)))
            {
                try
                {
                    RegisterAreaJobDefinition((IAreaJobDefinition) Activator.CreateInstance(type));
                }
                catch (Exception ex)
                {
                    Log.WriteException(ex);
                }
            }
        }

        /// <summary>
        /// Limits LoadAreaJob's unregistered-type warning to once per process.
        /// </summary>
        private static bool WarnedAreaJobLoadFail;

        /// <summary>
        /// Reused by every SendData call; each call clears both lists before filling them.
        /// </summary>
        private static readonly List<AreaHighlight> areaBuffer = new List<AreaHighlight>();
        private static readonly List<ushort> showWhileHoldingTypes = new List<ushort>();

        /// <summary>
        /// Players who are not connected are skipped. Otherwise every OnSendAreaHighlights handler
        /// (this class adds job areas and three held block types) fills the buffers. The packet
        /// holds the message type, the count and ushort list of held types, then the count and
        /// per-area fields in AreaHighlight's field order. The receiving side must read them in
        /// exactly this order.
        /// </summary>
        public static void SendData(Players.Player goal)
        {
            if (goal.ConnectionState != Players.EConnectionState.Connected)
            {
                return;
            }
            areaBuffer.Clear();
            showWhileHoldingTypes.Clear();
            ModLoader.Callbacks.OnSendAreaHighlights.Invoke(goal, areaBuffer, showWhileHoldingTypes);
            
            using (ByteBuilder bb = ByteBuilder.Get())
            {
                bb.Write(ClientMessageType.SendAreaHighlights);
                bb.WriteVariable((uint) showWhileHoldingTypes.Count);
                
                for (int i = 0; i < showWhileHoldingTypes.Count; i++)
                {
                    bb.WriteVariable(showWhileHoldingTypes[i]);
                }
                
                bb.WriteVariable((uint) areaBuffer.Count);
                for (int i = 0; i < areaBuffer.Count; i++)
                {
                    AreaHighlight highlight = areaBuffer[i];
                    bb.WriteVariable(highlight.AreaJobIndex.Value);
                    bb.WriteVariable(highlight.Minimum);
                    bb.WriteVariable(highlight.Maximum);
                    bb.Write((byte)highlight.MeshType);
                    bb.Write((byte)highlight.AreaType);
                    bb.Write(highlight.TriggerLimitsUI);
                    // -1 marks a highlight whose NPC type has no value.
                    bb.WriteVariable(highlight.AssociatedNPCType.HasValue ? highlight.AssociatedNPCType.Value.Type : -1);
                    bb.Write((byte)highlight.OverlapTypeSource);
                    bb.Write((byte)highlight.OverlapTypeAllowed);
                }
                NetworkWrapper.Send(bb, goal);
            }
        }
        /// <summary>
        /// Sends only to connected owners whose active colony is this colony; other owners get
        /// nothing now and receive the list when OnActiveColonyChange fires.
        /// </summary>
        public static void SendData(Colony colony)
        {
            for (int i = 0; i < colony.ColonyGroup.Owners.Count; i++)
            {
                Players.Player player = colony.ColonyGroup.Owners[i];
                if (player.ConnectionState == Players.EConnectionState.Connected && player.ActiveColony == colony)
                {
                    SendData(player);
                }
            }
        }

        /// <summary>
        /// Resends when a player switches colonies so the shown areas match the new active colony.
        /// </summary>
        [ModLoader.ModCallback(ModLoader.EModCallbackType.OnActiveColonyChanges, "resend_areajobs")]
        private static void OnActiveColonyChange(Players.Player player, Colony previous, Colony next)
        {
            if (player.IsConnectionReady)
            {
                SendData(player);
            }
        }

        /// <summary>
        /// Adds one highlight per job of the player's active colony; with no active colony or no
        /// jobs, nothing is added.
        /// </summary>
        [ModLoader.ModCallback(ModLoader.EModCallbackType.OnSendAreaHighlights, "welremex.sendjobareas"), ModLoader.ModDocumentation("Sends the registered AreaJobs")]
        private static void GatherJobHighlights(Players.Player goal, List<AreaHighlight> list, List<ushort> showWhileHoldingTypes)
        {
            Colony colony = goal.ActiveColony;
            if (colony != null && AreaJobTracker.jobsByColony.TryGetValue(colony, out List<IAreaJob> areaJobList))
            {
                for (int i = 0; i < areaJobList.Count; i++)
                {
                    list.Add(new AreaHighlight(areaJobList[i]));
                }
            }
        }
        
        /// <summary>
        /// Block types listed here are sent to the client as showWhileHoldingTypes.
        /// </summary>
        [ModLoader.ModCallback(ModLoader.EModCallbackType.OnSendAreaHighlights, "welremex.defaultholdingtypes"), ModLoader.ModDocumentation("Sets default showWhileHoldingTypes")]
        private static void GatherShowWhileHoldingTypes(Players.Player goal, List<AreaHighlight> list, List<ushort> showWhileHoldingTypes)
        {
            showWhileHoldingTypes.Add(BlockTypes.BuiltinBlocks.Indices.bed);
            showWhileHoldingTypes.Add(BlockTypes.BuiltinBlocks.Indices.crate);
            showWhileHoldingTypes.Add(BlockTypes.BuiltinBlocks.Indices.commandtool);
        }

        // ReSharper disable once ClassNeverInstantiated.Local
        private class Callbacks : ModLoaderInterfaces.IOnQuit, ModLoaderInterfaces.IModCallbackConsumer
        {
            /// <summary>
            /// Disposes every IAreaJob3 on shutdown; it neither saves jobs nor clears the indexes.
            /// </summary>
            public void OnQuit()
            {
                foreach (IAreaJob areaJob in AreaJobTracker.jobsByIndex.Values)
                {
                    Jobs.IAreaJob3 areaJob3 = areaJob as Jobs.IAreaJob3;
                    if (areaJob3 != null)
                        areaJob3.Dispose();
                }
            }
        }

        /// <summary>
        /// JSON patches are read in the background while assemblies load, then applied once when
        /// item types are defined, and the resulting definitions are registered with the tracker.
        /// </summary>
        [ModManager]
        public static class AreaJobPatches
        {
            /// <summary>
            /// Consume writes into a dictionary shared by all patches, so a later patch with the
            /// same identifier replaces an earlier one.
            /// </summary>
            public interface IAreaJobPatch : IPatch
            {
                void Consume(Dictionary<string, IAreaJobDefinition> definitions);
            }

            /// <summary>
            /// Selects which patch class QueuePatch builds from an entry's patchType.
            /// </summary>
            public enum EPatchType
            {
                simpleFarm, blockFarm
            }
            
            /// <summary>
            /// Every file listed under the addOrOverrideAreaJobs key is queued together with its
            /// index.
            /// </summary>
            [ModCallback(EModCallbackType.OnAssemblyLoaded, "registerareajobsimporter")]
            private static void RegisterJSONHandler(string modDir)
            {
                ModLoader.RegisterJSONFileHandler(
                    "addOrOverrideAreaJobs",
                    (path, index, node) => QueuePatch(path, index)
                );
            }
        
            /// <summary>
            /// Applies all queued patches into one dictionary, then registers the resulting
            /// definitions. Patches is set to null afterwards, so every QueuePatch call has to
            /// happen before this callback runs.
            /// </summary>
            [ModCallback(EModCallbackType.AfterItemTypesDefined, "createareajobdefinitions")]
            [ModCallbackDependsOn("welremex.server.loadnpctypes")]
            [ModDocumentation("Registers json area jobs")]
            private static void CreateAreaJobDefinitions()
            {
                Dictionary<string, IAreaJobDefinition> defs = new Dictionary<string, IAreaJobDefinition>();
                Patches.Consume(patch => patch.Consume(defs));

                Patches = null;
                
                foreach (IAreaJobDefinition def in defs.Values)
                {
                    AreaJobTracker.RegisterAreaJobDefinition(def);
                }
            }

            public static AsyncPatchLoader<IAreaJobPatch> Patches = new AsyncPatchLoader<IAreaJobPatch>();
            /// <summary>
            /// Parsing runs asynchronously. A missing file or a root that is not an array is warned
            /// about and yields null. Each entry must be an object with a recognised patchType;
            /// entries that are not objects, have an unknown type or throw while being built are
            /// logged and dropped. ToArray makes the parsing happen inside the queued task rather
            /// than later.
            /// </summary>
            public static void QueuePatch(string jsonFilePath, int index)
            {
                Patches.AddPatchAsync(() =>
                {
                    
                    JArray parsed = JSONHelper.DeserializeToToken(jsonFilePath) as JArray;
                    if (parsed is null)
                    {
                        Log.WriteWarning("File " + jsonFilePath + " was not found or not an array as root json type");
                        return null;
                    }

                    return parsed.Children()
                        .Select<JToken, IAreaJobPatch>(token =>
                        {

                            if (token is JObject obj)
                            {
                                try
                                {
                                    switch (token.ValueEnum<EPatchType>("patchType"))
                                    {
                                        case EPatchType.simpleFarm:
                                        {
                                            return new SimpleFarmPatch(index, obj);
                                        }
                                        case EPatchType.blockFarm:
                                        {
                                            return new BlockFarmPatch(index, obj);
                                        }
                                        default:
                                        {
                                            // Reached only when the parsed value is not one of the
                                            // two handled enum members.
                                            Log.WriteWarning($"Unexpected area job patch type {token.ValueEnum<EPatchType>("patchType")}");
                                            return null;
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    Log.WriteException(e);
                                    return null;
                                }
                            }
                            else
                            {
                                Log.WriteWarning("File " + jsonFilePath + " has patch that isn't a JObject");
                                return null;
                            }
                        })
                        .Where(item => item != null)
                        .ToArray();
                    
                });
            }
            /// <summary>
            /// Lets code queue a ready-made patch without going through JSON.
            /// </summary>
            public static void QueuePatch(IAreaJobPatch patch)
            {
                Patches.AddPatch(patch);
            }
            public static void QueuePatch(IEnumerable<IAreaJobPatch> patches)
            {
                Patches.AddPatch(patches);
            }
        
            public class SimpleFarmPatch : IAreaJobPatch
            {
                /// <summary>
                /// Identifier and NPCType come straight from JSON and are not checked until
                /// Consume.
                /// </summary>
                public string Identifier;
                public string NPCType;
                public bool ShouldTurnArableIntoDirt;
                public int MaxGathersPerRun;
                public IEnumerable<string> Stages;
                public ItemTypes.EFertileState FertileRequirement;

                public int Index { get; }
                
                public SimpleFarmPatch(int index)
                {
                    Index = index;
                }
            
                public SimpleFarmPatch(int index, JObject node)
                {
                    Index = index;
                    Identifier = node.Value<string>("identifier");
                    NPCType = node.Value<string>("npcType");
                    // Optional keys fall back to false, 0x11 (17) gathers per run, and fertility
                    // state 0.
                    ShouldTurnArableIntoDirt = node.GetAsOrDefault("shouldTurnArableIntoDirt", false);
                    MaxGathersPerRun = node.GetAsOrDefault("maxGathersPerRun", 0x11);
                    // Lazy selection over the JSON array, run only when Consume enumerates it; a
                    // missing stages key makes Select throw, which QueuePatch catches and logs, so
                    // the entry is dropped.
                    Stages = node["stages"].Select(stage => stage.Value<string>());
                    FertileRequirement = (ItemTypes.EFertileState) node.GetAsOrDefault("fertileRequirement", 0);
                }

                /// <summary>
                /// Stage names are turned into item indices. An unknown name is logged and mapped
                /// to 0, which the Where filter then removes, so the farm keeps only the stages it
                /// can resolve.
                /// </summary>
                public void Consume(Dictionary<string, IAreaJobDefinition> defs)
                {
                    defs[Identifier] = new SimpleFarmJob(
                        Identifier,
                        NPC.NPCType.GetByKeyNameOrDefault(NPCType),
                        Stages.Select(str =>
                            {
                                if (!ItemTypes.IndexLookup.TryGetIndex(str, out ushort index))
                                {
                                    Log.WriteError("Can't find area stage type " + str);
                                    return (ushort) 0;
                                }

                                return index;
                            })
                            .Where(idx => idx != 0).ToArray(),
                        ShouldTurnArableIntoDirt, MaxGathersPerRun,
                        FertileRequirement);
                }
            }
            
            /// <summary>
            /// Builds a block farm definition from JSON; replaceBlocks is optional and each of its
            /// entries supplies a source and a target type name.
            /// </summary>
            public class BlockFarmPatch : IAreaJobPatch
            {
                public string Identifier;
                public string NPCType;
                public string BlockPlacedType;
                public InventoryItemUnresolved BlockPlacedRequirement;
                public int MaxGatheredBeforeCrate;
                public bool AllowGoalOffset;

                public struct ReplacePair
                {
                    public string source;
                    public string target;
                }
                
                public ReplacePair[] ReplaceBlocks;

                public int Index { get; }
                
                public BlockFarmPatch(int index)
                {
                    Index = index;
                }
            
                public BlockFarmPatch(int index, JObject node)
                {
                    Index = index;
                    Identifier = node.Value<string>("identifier");
                    NPCType = node.Value<string>("npcType");
                    BlockPlacedType = node.Value<string>("blockPlaced");
                    MaxGatheredBeforeCrate = node.Value<int>("maxGatheredBeforeCrate");
                    AllowGoalOffset = node.Value<bool>("allowGoalOffset");
                    // blockPlaceRequirement is read only when present.
                    if (((JContainer) node)["blockPlaceRequirement"] is JToken blockPlaceRequirement)
                    {
                        BlockPlacedRequirement = JSONHelper.ToObject<InventoryItemUnresolved>(blockPlaceRequirement);
                    }
                    // When replaceBlocks is absent, ReplaceBlocks stays null and EvaluatePairs
                    // turns that into a null replacement array.
                    if (node.TryGetValue("replaceBlocks", out JArray replaceBlocks))
                    {
                        ReplaceBlocks = new ReplacePair[replaceBlocks.Count];
                        for (int i = 0; i < replaceBlocks.Count; i++)
                        {
                            ReplaceBlocks[i] = new ReplacePair()
                            {
                                source = replaceBlocks[i].Value<string>("source"),
                                target = replaceBlocks[i].Value<string>("target")
                            };
                        }
                    }
                }


                /// <summary>
                /// Type names and the placement requirement are resolved here, after item types
                /// exist, rather than while parsing.
                /// </summary>
                public void Consume(Dictionary<string, IAreaJobDefinition> defs)
                {
                    defs[Identifier] =
                        new BlockFarmAreaJobDefinition(
                            Identifier,
                            NPCType,
                            MaxGatheredBeforeCrate,
                            BlockPlacedRequirement.Resolve(),
                            ItemTypes.GetType(BlockPlacedType),
                            AllowGoalOffset,
                            EvaluatePairs(ReplaceBlocks));
                }

                /// <summary>
                /// Null or empty input gives null; otherwise each pair is resolved by name, keeping
                /// the same order and length.
                /// </summary>
                public static BlockFarmAreaJobDefinition.ReplacementPair[] EvaluatePairs(ReplacePair[] pairs)
                {
                    if (pairs is null || pairs.Length == 0)
                        return null;
                    
                    var array = new BlockFarmAreaJobDefinition.ReplacementPair[pairs.Length];
                    
                    for (int i = 0; i < pairs.Length; i++)
                    {
                        array[i] = new BlockFarmAreaJobDefinition.ReplacementPair()
                        {
                            Source = ItemTypes.GetType(pairs[i].source),
                            Target = ItemTypes.GetType(pairs[i].target)
                        };
                    }

                    return array;
                }
            }

            /// <summary>
            /// The farm definition that SimpleFarmPatch produces, holding stage indices, gather
            /// limit, fertility requirement and the dirt flag.
            /// </summary>
            public class SimpleFarmJob : AbstractFarmAreaJobDefinition, IAreaJobDefinition2
            {
                public bool ShouldTurnArableIntoDirt { get; set; }
                
                public SimpleFarmJob(string identifier, NPCType npcType, ushort[] stages, bool turnArableIntoDirt, int maxGathersPerRun, ItemTypes.EFertileState requiredFertility)
                {
                    this.Identifier = identifier;
                    this.UsedNPCType = npcType;
                    this.Stages = stages;
                    this.ShouldTurnArableIntoDirt = turnArableIntoDirt;
                    this.MaxGathersPerRun = maxGathersPerRun;
                    this.RequiredFertility = requiredFertility;
                }

                /// <summary>
                /// Ground is converted before the job is returned, so inside CreateNewAreaJob this
                /// happens even when the area is later rejected as overlapping.
                /// </summary>
                public override IAreaJob CreateAreaJob(Colony owner, Vector3Int min, Vector3Int max)
                {
                    if (this.ShouldTurnArableIntoDirt)
                    {
                        this.TurnArableIntoDirt(min, max, owner);
                    }
                    return new FarmAreaJob(this, owner, min, max);
                }

                /// <summary>
                /// Loading skips ground conversion, and the stored misc data is ignored.
                /// </summary>
                public override IAreaJob LoadAreaJob(Colony owner, Vector3Int min, Vector3Int max, NPCID? npcID, JObject miscData)
                {
                    return new FarmAreaJob(this, owner, min, max, npcID);
                }
                /// <summary>
                /// When the dirt option is on, grass checks are queued over a box wider than the
                /// job: x and z grow by 1 below and 2 above, y by 2 both ways. For example, min
                /// (10,5,10) and max (20,5,20) become (9,3,9) to (22,7,22).
                /// </summary>
                public void OnRemove(IAreaJob3 job)
                {
                    if (ShouldTurnArableIntoDirt)
                    {
                        Vector3Int min = job.Minimum;
                        min.x -= 1;
                        min.z -= 1;
                        min.y -= 2;
                        Vector3Int max = job.Maximum;
                        max.x += 2;
                        max.z += 2;
                        max.y += 2;
                        BlockEntities.Implementations.Grass.QueueCheck(min, max);
                    }
                }
            }
        }
    }
}
