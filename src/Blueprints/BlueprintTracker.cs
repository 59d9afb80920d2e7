/*
 * Runs server-side blueprint handling: client messages to create, delete, import, export, place
 * and outline blueprints are read here and checked against colony ownership or creatorship.
 * Creating a blueprint queues a ScanningBlueprint, which OnUpdate advances a few chunks per tick.
 * A finished scan is resolved into a Blueprint, registered in the ID map and written to the world
 * database. Any registration or deletion only sets a flag, and the next OnUpdate sends the
 * available lists to all players once. The nested Callbacks class connects these methods to mod
 * loader hooks and saves NextBlueprintID with the world's misc data.
 */
using Newtonsoft.Json.Linq;
using Welremex;
using Welremex.Collections;
using Steamworks;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO.Compression;
using System.Linq;
using Jobs;

namespace Blueprints
{
    public class BlueprintTracker
    {
        /// <summary>
        /// On update, loop over all blueprints to scan with the following chunk count
        /// </summary>
        public static int ChunksPerTick = 100;

        /// <summary>
        /// A FIFO queue: only the entry at index 0 is advanced, and later entries wait until it
        /// finishes.
        /// </summary>
        private List<ScanningBlueprint> ScanningBlueprints = new List<ScanningBlueprint>();

        /// <summary>
        /// Holds finished blueprints only. Scans still in progress live in ScanningBlueprints until
        /// they resolve.
        /// </summary>
        private Hashmap<BlueprintID, Blueprint> Blueprints = new Hashmap<BlueprintID, Blueprint>(10);

        /// <summary>
        /// The next candidate ID. It is persisted through OnSaveWorldMisc and OnLoadWorldMisc.
        /// </summary>
        private int NextBlueprintID = 1;


        public bool TryGetBlueprint(BlueprintID id, out Blueprint blueprint)
        {
            return Blueprints.TryGetValue(id, out blueprint);
        }

        /// <summary>
        /// Server receival of a request from the client for creating a blueprint from a selection
        /// </summary>
        public void ReceiveRequest(Players.Player sender, ByteReader data)
        {
            // The read order (name, colony, corner, corner) must match what the client writes.
            string name = data.ReadString();
            ColonyID cid = new ColonyID(data.ReadVariableInt());
            var a = data.ReadVariableVector3Int();
            var b = data.ReadVariableVector3Int();
            // An invalid colony ID passes this check, so a blueprint can be created without a
            // colony. A valid colony the sender does not own drops the request silently, before
            // any ID is claimed.
            if (cid.IsValid && !sender.OwnsColony(cid))
            {
                return;
            }
            // The two corners are passed to BoundsInt as read from the client, and the current
            // total game time becomes the creation time.
            var blueprint = new ScanningBlueprint(ClaimNextBlueprintID(), name, sender, cid, new BoundsInt(a, b), TimeCycle.TotalTime);
            StartCreatingBlueprint(blueprint);
        }

        /// <summary>
        /// Server receival of deleting a blueprint
        /// 
        /// Deletes if the sender owns the blueprint's colony or is the blueprint's creator.
        /// </summary>
        public void ReceiveDelete(Players.Player sender, ByteReader data)
        {
            BlueprintID id = new BlueprintID(data.ReadVariableInt());
            Delete(sender, id);
        }
        /// <summary>
        /// Allows deletion when the player owns the blueprint's valid colony or is its creator.
        /// Since &amp;&amp; binds tighter than ||, these are two independent grants. An unknown ID
        /// does nothing.
        /// </summary>
        public void Delete(Players.Player player, BlueprintID id)
        {
            if (TryGetBlueprint(id, out var blueprint))
            {
                if (blueprint.Colony.IsValid && player.OwnsColony(blueprint.Colony) || blueprint.Creator != null && blueprint.Creator == player)
                {
                    Delete(id);
                }
            }
        }
        /// <summary>
        /// Does no permission check, so callers must check first. The blueprint is removed from
        /// both memory and the database, and players get the new list on the next update.
        /// </summary>
        public void Delete(BlueprintID id)
        {
            Blueprints.Remove(id);
            ServerManager.SaveManager.WorldDataBase.RemoveBlueprint(id);

            QueueBlueprintAvailabilityUpdate();
        }

        /// <summary>
        /// Server receival of someone wanting to import a blueprint with string data
        /// </summary>
        public void ReceiveImportString(Players.Player sender, ByteReader data)
        {
            // Imports need an active colony, because the imported blueprint is tied to it. A
            // failed deserialisation is ignored without a reply.
            if (sender.ActiveColony != null)
            {
                if (Blueprint.TryDeserialiseImport(sender, sender.ActiveColony.ColonyID, data, out var blueprint))
                {
                    // Unlike scanned blueprints, an import is registered and persisted at once,
                    // with no chunk scan.
                    ServerManager.BlueprintTracker.RegisterBlueprint(blueprint);
                    ServerManager.SaveManager.WorldDataBase.UpdateBlueprint(blueprint);
                }
            }
        }

        /// <summary>
        /// Server receival of someone wanting to place a blueprint
        /// </summary>
        public void ReceivePlacementRequest(Players.Player sender, ByteReader data)
        {
            // All fields are read before any validation. The order (ID, colony, two corners,
            // rotation byte, flipX, flipZ) must mirror the client.
            var blueprintID = new BlueprintID(data.ReadVariableInt());
            ColonyID cid = new ColonyID(data.ReadVariableInt());

            Vector3Int a = data.ReadVariableVector3Int();
            Vector3Int b = data.ReadVariableVector3Int();
            VoxelSide rot = (VoxelSide)data.ReadU8();
            bool flipX = data.ReadBool();
            bool flipZ = data.ReadBool();

            // Checks run in this order: colony ownership, a known blueprint, then a colony that
            // exists in the tracker. Each failure returns without creating a job. Only the last
            // two log a warning.
            if (!sender.OwnsColony(cid))
            {
                return;
            }
            if(!Blueprints.TryGetValue(blueprintID, out var blueprint))
            {
                Log.WriteWarning($"Received blueprint placement request for unknown ID {blueprintID.Value} from player {sender.ID.ToStringReadable()}");
                return;
            }
            if (!ServerManager.ColonyTracker.TryGet(cid, out var colony))
            {
                Log.WriteWarning($"Received blueprint placement request with unknown colonyID {cid.Value}");
                return;
            }
            // The placement is turned into a construction area job. This JSON tells the job which
            // builder type and blueprint to use, with the rotation stored as the integer value of
            // the VoxelSide.
            JObject jsonData = new JObject
            {
                { "constructionType", "welremex.blueprintbuilder" },
                { "blueprintID",  blueprintID.Value },
                { "rotation", (int)rot },
                { "flipX", flipX },
                { "flipZ", flipZ }
            };
            var job = AreaJobTracker.CreateNewAreaJob("welremex.constructionarea", jsonData, colony, a, b);
            // Mod callbacks are told about the new job before the colony's area job data is sent
            // to clients.
            ModLoader.Callbacks.OnCreatedAreaJob.Invoke(sender, job);

            AreaJobTracker.SendData(colony);
        }

        /// <summary>
        /// Skips only IDs already in Blueprints. For example, with NextBlueprintID 5 and IDs 5 and
        /// 6 registered, it returns 7 and leaves NextBlueprintID at 8. Because of this, a reset to
        /// 1 after loading does not collide with loaded blueprints.
        /// </summary>
        public BlueprintID ClaimNextBlueprintID()
        {
            BlueprintID blueprintID;
            do
            {
                blueprintID = new BlueprintID(NextBlueprintID++);
            }
            while(Blueprints.Contains(blueprintID));
            return blueprintID;
        }

        public void StartCreatingBlueprint(ScanningBlueprint blueprint)
        {
            // Queues chunk loading from the chunk holding min to one 16-block chunk step past the
            // chunk holding max, so the last chunk is also covered. OnShouldKeepChunkLoaded keeps
            // these chunks loaded while the scan is queued.
            ServerManager.ChunkQueue.QueueBannerBox(blueprint.WorldBounds.min.ToChunk(), blueprint.WorldBounds.max.ToChunk() + 16);
            ScanningBlueprints.Add(blueprint);
        }

        public void SendAvailableBlueprintsToPlayers()
        {
            // Each connected player gets a list built for their own active colony. Players with
            // ShouldSendData false are skipped.
            foreach(var player in Players.ConnectedPlayers)
            {
                if (player.ShouldSendData)
                    SendAvailableBlueprints(player, player.ActiveColony);
            }
        }

        /// <summary>
        /// A reused buffer, cleared at the start of each send. A nested send during the gather
        /// callback would overwrite it.
        /// </summary>
        private List<Blueprint> blueprintsToSendCache = new List<Blueprint>();
        /// <summary>
        /// Resends all available blueprints to the player
        /// </summary>
        public void SendAvailableBlueprints(Players.Player player, Colony colony)
        {
            if (!player.ShouldSendData) return;

            blueprintsToSendCache.Clear();

            // The list is filled by every OnGatherAvailableBlueprints consumer, including this
            // tracker's own filter through Callbacks. Other consumers can add to it as well.
            ModLoader.Callbacks.OnGatherAvailableBlueprints.Invoke(player, colony, blueprintsToSendCache);

            using (var packet = ByteBuilder.Get())
            {
                // Packet layout: message type, count, then for each blueprint its ID, name,
                // dimensions, optional creator name, colony value and creation time ticks. The
                // client must read the same order.
                packet.Write(Shared.Networking.ClientMessageType.ListAvailableBlueprints);

                packet.WriteVariable(blueprintsToSendCache.Count);

                foreach(var blueprint in blueprintsToSendCache)
                {
                    packet.WriteVariable(blueprint.ID.Value);
                    packet.Write(blueprint.Name);
                    packet.WriteVariable(blueprint.Dimensions);
                    packet.WriteOptionalString(blueprint.Creator?.Name);
                    packet.WriteVariable(blueprint.Colony.Value);
                    packet.Write(blueprint.CreationTime.Value.Ticks);
                }

                NetworkWrapper.Send(packet, player);
            }
        }

        /// <summary>
        /// Scans every registered blueprint and appends those that pass IsAvailableTo. A null
        /// colony becomes ColonyID(-1) before the check.
        /// </summary>
        public void OnGatherAvailableBluePrints(Players.Player player, Colony colony, List<Blueprint> blueprints)
        {
            var colonyID = colony == null ? new ColonyID(-1) : colony.ColonyID;
            var enumerator = Blueprints.GetValueEnumerator();
            while (enumerator.MoveNext())
                if (IsAvailableTo(enumerator.Current, player, colonyID))
                    blueprints.Add(enumerator.Current);
        }

        /// <summary>
        /// Three grants are tried in order: the player created it, it belongs to the given colony,
        /// or the player owns its colony. The colony match counts only for a valid colony ID, so
        /// ColonyID(-1) from a null colony never matches.
        /// </summary>
        public static bool IsAvailableTo(Blueprint blueprint, Players.Player player, ColonyID colonyID)
        {
            if (player != null && blueprint.Creator == player)
                return true;
            if (colonyID.IsValid && blueprint.Colony == colonyID)
                return true;
            if (blueprint.Colony.IsValid && player.OwnsColony(blueprint.Colony))
                return true;
            return false;
        }

        /// <summary>
        /// Set by QueueBlueprintAvailabilityUpdate, so several changes in one tick produce a single
        /// broadcast in the next OnUpdate.
        /// </summary>
        private bool ResendAvailables = false;

        /// <summary>
        /// Scan some blueprints if needed
        /// </summary>
        public void OnUpdate()
        {
            // loop over list of scanning blueprints, take down how many chunks we have done, finish if count exceeds chunks allowed, done otherwise
            if (ScanningBlueprints.Count > 0)
            {
                // Example with ChunksPerTick 100 and a first scan missing 30 chunks: it uses 30
                // and returns Done, and the next scan gets the remaining 70.
                int chunksLeftToScan = ChunksPerTick;
                while (ScanningBlueprints.Count > 0 && chunksLeftToScan > 0)
                {
                    // The scan lowers chunksLeftToScan through the ref argument for each chunk it
                    // copies.
                    var result = ScanningBlueprints[0].OnUpdate(ref chunksLeftToScan);
                    // Busy means the budget ran out or a chunk was not ready. The same blueprint
                    // stays first and resumes on the next tick.
                    if (result == EScanningUpdateResult.Busy) // currently busy with a blueprint
                        break;
                    else if(result == EScanningUpdateResult.Done) // done scanning a blueprint
                    {
                        // A scan that uses exactly the last budget unit returns Busy even when it
                        // is complete. On the next tick it finds no unfinished chunk and returns
                        // Done without spending budget, and it is resolved then.
                        var bp = ScanningBlueprints[0].Resolve();
                        RegisterBlueprint(bp);
                        ScanningBlueprints.RemoveAt(0);
                        // Registration comes before removal and saving. Its resend request is
                        // handled by the ResendAvailables check below in this same call.
                        ServerManager.SaveManager.WorldDataBase.UpdateBlueprint(bp);
                    }
                }
            }
            // Clearing the flag before sending means any change queued during the send is sent on
            // the following update.
            if(ResendAvailables)
            {
                ResendAvailables = false;
                SendAvailableBlueprintsToPlayers();
            }
        }

        /// <summary>
        /// Put the blueprint in list, and requeue availability data
        /// </summary>
        public void RegisterBlueprint(Blueprint blueprint)
        {
            // Only adds to memory and queues a resend. Persisting is left to the caller, so
            // blueprints loaded from the database are not written back.
            Blueprints.Insert(blueprint.ID, blueprint);
            QueueBlueprintAvailabilityUpdate();
        }

        /// <summary>
        /// Queues a sending update of available blueprints for all players, executed on next server update after this method is called
        /// </summary>
        public void QueueBlueprintAvailabilityUpdate()
        {
            ResendAvailables = true;
        }

        /// <summary>
        /// Does not lower a result another consumer already set to true. Otherwise it keeps a chunk
        /// loaded when it lies in the chunk bounds of any queued scan.
        /// </summary>
        public void OnShouldKeepChunkLoaded(ChunkUpdating.KeepChunkLoadedData data)
        {
            if (data.Result)
                return;
            for (int i = 0; i < ScanningBlueprints.Count; i++)
            {
                // WorldBoundsChunk is built from chunk positions, so it is compared against the
                // checked chunk's position, not against block coordinates.
                if (ScanningBlueprints[i].WorldBoundsChunk.Contains(data.CheckedChunk.Position))
                {
                    data.Result = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Receives a request from the client for the edge visualisation of a blueprint
        /// </summary>
        public void ReceiveRequestEdge(Players.Player sender, ByteReader data)
        {
            // An unknown ID gets no reply.
            var blueprintID = new BlueprintID(data.ReadVariableInt());
            if (TryGetBlueprint(blueprintID, out var blueprint))
            {
                using (var packet = ByteBuilder.Get())
                {
                    GatherEdgesPacket(blueprint, packet);

                    NetworkWrapper.Send(packet, sender);
                }
            }
        }

        public void ReceiveRequestString(Players.Player sender, ByteReader data)
        {
            var blueprintID = new BlueprintID(data.ReadVariableInt());
            if (TryGetBlueprint(blueprintID, out var blueprint))
            {
                using (var packet = ByteBuilder.Get())
                {
                    // Reply layout: message type, blueprint ID, then whatever SerialiseToExport
                    // writes.
                    packet.Write(Shared.Networking.ClientMessageType.ExportBlueprintReply);
                    packet.WriteVariable(blueprintID.Value);

                    blueprint.SerialiseToExport(packet);

                    NetworkWrapper.Send(packet, sender);
                }
            }
        }

        /// <summary>
        /// Builds the outline the client draws for a blueprint. Each edge is written as true, two
        /// corner points in blueprint-local block-corner coordinates, and a VoxelSide flag byte,
        /// and the list ends with false. Cells are indexed x-major as x·dy·dz + y·dz + z, matching
        /// Resolve. For dimensions (4,3,5), cell (2,1,3) is 30 + 5 + 3 = 38, and the cell above it
        /// is 38 + dz = 43.
        /// </summary>
        public static void GatherEdgesPacket(Blueprint blueprint, ByteBuilder packet)
        {
            // Water and solid types count as obstructing, and only those produce outline edges.
            bool DoesObstructIndex(ushort type)
            {
                return DoesObstruct(ItemTypes.GetType(type));
            }
            bool DoesObstruct(ItemTypes.ItemType type)
            {
                return type == BlockTypes.BuiltinBlocks.Types.water || type.IsSolid;
            }

            packet.Write(Shared.Networking.ClientMessageType.ShowBluePrint);
            packet.WriteVariable(blueprint.ID.Value);

            var dimensions = blueprint.Dimensions;

            // For the topmost obstructing cell of a column on the footprint border, this emits the
            // top edge along each outer side it touches. The else-if means a 1-wide axis gets only
            // its min-side edge.
            void CheckTop(Vector3Int firstSolid)
            {
                if (firstSolid.x == 0)
                {
                    // An edge along z on the top face at the x-min side, from (x, y+1, z) to (x,
                    // y+1, z+1).
                    PushEdge(firstSolid.Add(0, 1, 0), firstSolid.Add(0, 1, 1), VoxelSide.xMin | VoxelSide.yPlus);
                }
                else if (firstSolid.x == dimensions.x - 1)
                {
                    PushEdge(firstSolid.Add(1, 1, 0), firstSolid.Add(1, 1, 1), VoxelSide.xPlus | VoxelSide.yPlus);
                }

                if (firstSolid.z == 0)
                {
                    PushEdge(firstSolid.Add(0, 1, 0), firstSolid.Add(1, 1, 0), VoxelSide.yPlus | VoxelSide.zMin);
                }
                else if (firstSolid.z == dimensions.z - 1)
                {
                    PushEdge(firstSolid.Add(0, 1, 1), firstSolid.Add(1, 1, 1), VoxelSide.yPlus | VoxelSide.zPlus);
                }
            }

            // Each edge is prefixed with true so the reader knows another edge follows, until the
            // final false.
            void PushEdge(Vector3Int a, Vector3Int t, VoxelSide sides)
            {
                packet.Write(true);
                packet.WriteVariable(a);
                packet.WriteVariable(t);
                packet.Write((byte)sides);
            }

            // Computes the flat index from the location, for the boundary passes that have no
            // precomputed index.
            void CheckNeighbourShort(Vector3Int typeLocation, Vector3Int offsetVisible, Vector3Int otherAxis)
            {
                CheckNeighbour(typeLocation.x * dimensions.y * dimensions.z + typeLocation.y * dimensions.z + typeLocation.z, typeLocation, offsetVisible, otherAxis);
            }

            // Emits the four outline edges of one face of an obstructing cell. offsetVisible
            // points from the cell to the cell facing that face, and otherAxis is the other
            // horizontal axis along the face. An edge is drawn when the face ends there: at the
            // box limit, at a non-obstructing neighbour, or at an obstructing cell diagonally in
            // front.
            void CheckNeighbour(int typeLocationIndex, Vector3Int typeLocation, Vector3Int offsetVisible, Vector3Int otherAxis)
            {
                if (!DoesObstruct(ItemTypes.GetType(blueprint.Types.Read(typeLocationIndex))))
                    return;

                // In the main pass this is the empty cell being scanned. In the boundary passes it
                // lies outside the box, and DoesObstructAt reports false there.
                var visibleLoc = typeLocation + offsetVisible;

                // The y-limit test comes first, so the +dz read never goes past the top layer.
                if (typeLocation.y == dimensions.y - 1 || !DoesObstructIndex(blueprint.Types.Read(typeLocationIndex + dimensions.z)) || DoesObstructAt(visibleLoc + new Vector3Int(0,1,0)))
                {
                    // Example: a cell at (2,1,3) with offsetVisible (1,0,0) gives an edge from
                    // (3,2,3) to (3,2,4) with yPlus|xPlus, the upper edge of its +x face.
                    Vector3Int aTop = new Vector3Int(typeLocation.x, typeLocation.y + 1, typeLocation.z),
                        tTop = new Vector3Int(typeLocation.x, typeLocation.y + 1, typeLocation.z);
                    VoxelSide sideTop = VoxelSide.yPlus;
                    if (offsetVisible.x > 0)
                    {
                        aTop.x++;
                        tTop.x++;
                        tTop.z++;
                        sideTop |= VoxelSide.xPlus;
                    }
                    else if (offsetVisible.x < 0)
                    {
                        tTop.z++;
                        sideTop |= VoxelSide.xMin;
                    }
                    else if (offsetVisible.z > 0)
                    {
                        sideTop |= VoxelSide.zPlus;
                        aTop.z++;
                        tTop.z++;
                        tTop.x += 1;
                    }
                    else if (offsetVisible.z < 0)
                    {
                        sideTop |= VoxelSide.zMin;
                        tTop.x += 1;
                    }
                    PushEdge(aTop, tTop, sideTop);
                }

                // Mirrors the top-edge case for the face's lower edge at height y. The y == 0 test
                // guards the −dz read.
                if (typeLocation.y == 0 || !DoesObstructIndex(blueprint.Types.Read(typeLocationIndex - dimensions.z)) || DoesObstructAt(visibleLoc - new Vector3Int(0, 1, 0)))
                {
                    Vector3Int aBottom = new Vector3Int(typeLocation.x, typeLocation.y, typeLocation.z),
                        tBottom = new Vector3Int(typeLocation.x, typeLocation.y, typeLocation.z);
                    VoxelSide sideBottom = VoxelSide.yMin;
                    if (offsetVisible.x > 0)
                    {
                        aBottom.x++;
                        tBottom.x++;
                        tBottom.z++;
                        sideBottom |= VoxelSide.xPlus;
                    }
                    else if (offsetVisible.x < 0)
                    {
                        tBottom.z++;
                        sideBottom |= VoxelSide.xMin;
                    }
                    else if (offsetVisible.z > 0)
                    {
                        aBottom.z++;
                        tBottom.z++;
                        tBottom.x++;
                        sideBottom |= VoxelSide.zPlus;
                    }
                    else if (offsetVisible.z < 0)
                    {
                        tBottom.x++;
                        sideBottom |= VoxelSide.zMin;
                    }
                    PushEdge(aBottom, tBottom, sideBottom);
                }

                // A vertical edge at the +otherAxis end of the face. The bounds tests come first,
                // which keeps the neighbour read inside the buffer.
                if(typeLocation.x + otherAxis.x >= dimensions.x || typeLocation.z + otherAxis.z >= dimensions.z || !DoesObstructIndex(blueprint.Types.Read(typeLocationIndex + (otherAxis.x * dimensions.y * dimensions.z + otherAxis.z))) || DoesObstructAt(visibleLoc + new Vector3Int(otherAxis.x, 0, otherAxis.z)))
                {
                    Vector3Int a = new Vector3Int(typeLocation.x, typeLocation.y, typeLocation.z),
                        t = new Vector3Int(typeLocation.x, typeLocation.y, typeLocation.z);
                    t.y++;
                    if (offsetVisible.x > 0)
                    {
                        a.x++;
                        t.x++;
                    }
                    else if (offsetVisible.z > 0)
                    {
                        a.z++;
                        t.z++;
                    }
                    if (otherAxis.x > 0)
                    {
                        a.x++;
                        t.x++;
                    }
                    else if (otherAxis.z > 0)
                    {
                        a.z++;
                        t.z++;
                    }
                    // Sides come from which corner the edge sits on. For cell (2,1,3),
                    // offsetVisible (1,0,0) and otherAxis (0,0,1), a is (3,1,4), which gives
                    // xPlus|zPlus.
                    VoxelSide sides = (a.x == typeLocation.x ? VoxelSide.xMin : VoxelSide.xPlus) | (a.z == typeLocation.z ? VoxelSide.zMin : VoxelSide.zPlus);
                    PushEdge(a, t, sides);
                }

                // The −otherAxis end: a moves only toward the visible side. The same example gives
                // a = (3,1,3), so the flags are xPlus|zMin.
                if (typeLocation.x - otherAxis.x < 0 || typeLocation.z - otherAxis.z < 0 || !DoesObstructIndex(blueprint.Types.Read(typeLocationIndex - (otherAxis.x * dimensions.y * dimensions.z + otherAxis.z))) || DoesObstructAt(visibleLoc - new Vector3Int(otherAxis.x, 0, otherAxis.z)))
                {
                    Vector3Int a = new Vector3Int(typeLocation.x, typeLocation.y, typeLocation.z),
                        t = new Vector3Int(typeLocation.x, typeLocation.y, typeLocation.z);
                    t.y++;
                    if (offsetVisible.x > 0)
                    {
                        a.x++;
                        t.x++;
                    }
                    else if (offsetVisible.z > 0)
                    {
                        a.z++;
                        t.z++;
                    }
                    VoxelSide sides = (a.x == typeLocation.x ? VoxelSide.xMin : VoxelSide.xPlus) | (a.z == typeLocation.z ? VoxelSide.zMin : VoxelSide.zPlus);
                    PushEdge(a, t, sides);
                }
            }

            // Positions outside the blueprint count as open, so faces on the box boundary always
            // face open space.
            bool DoesObstructAt(Vector3Int position)
            {
                if (position.x < 0 || position.y < 0 || position.z < 0)
                    return false;
                if (position.x >= dimensions.x || position.y >= dimensions.y || position.z >= dimensions.z)
                    return false;

                return DoesObstructIndex(blueprint.Types.Read(position.x * dimensions.y * dimensions.z + position.y * dimensions.z + position.z));
            }

            // Each (x, z) column is walked from the top down through the cells above its first
            // obstructing cell. Each such cell checks its four horizontal neighbours for faces
            // exposed toward it. The first obstructing cell gets CheckTop and ends the column.
            for (int x = 0; x < dimensions.x; x++)
            {
                for(int z = 0; z < dimensions.z; z++)
                {
                    int stride = x * dimensions.y * dimensions.z + z;

                    for (int y = dimensions.y - 1; y >= 0; y--)
                    {
                        int location = stride + y * dimensions.z;
                        var type = ItemTypes.GetType(blueprint.Types.Read(location));
                        if (type == BlockTypes.BuiltinBlocks.Types.water || type.IsSolid)
                        {
                            CheckTop(new Vector3Int(x, y, z));
                            break;
                        }

                        // The neighbour at x−1 exposes its +x face toward this cell, and the face
                        // runs along z. The other three calls follow the same pattern for the
                        // remaining directions.
                        if (x > 0)
                            CheckNeighbour(location - dimensions.y * dimensions.z, new Vector3Int(x - 1, y, z), new Vector3Int(1, 0, 0), new Vector3Int(0, 0, 1));
                        if (x < dimensions.x - 1)
                            CheckNeighbour(location + dimensions.y * dimensions.z, new Vector3Int(x + 1, y, z), new Vector3Int(-1, 0, 0), new Vector3Int(0, 0, 1));
                        if (z > 0)
                            CheckNeighbour(location - 1, new Vector3Int(x, y, z - 1), new Vector3Int(0, 0, 1), new Vector3Int(1, 0, 0));
                        if (z < dimensions.z - 1)
                            CheckNeighbour(location + 1, new Vector3Int(x, y, z + 1), new Vector3Int(0, 0, -1), new Vector3Int(1, 0, 0));
                    }
                }
            }

            // After the column pass, the four vertical boundary layers (x = 0, x = dx−1, z = 0, z
            // = dz−1) are checked with their outward face. This catches faces that no in-bounds
            // empty cell sees.
            int idx = -1;

            for (int z = 0; z < dimensions.z; z++)
            {
                for (int y = dimensions.y - 1; y >= 0; y--)
                {
                    CheckNeighbourShort(new Vector3Int(idx + 1, y, z), new Vector3Int(-1, 0, 0), new Vector3Int(0, 0, 1));
                }
            }
            idx = dimensions.x;
            for (int z = 0; z < dimensions.z; z++)
            {
                for (int y = dimensions.y - 1; y >= 0; y--)
                {
                    CheckNeighbourShort(new Vector3Int(idx - 1, y, z), new Vector3Int(1, 0, 0), new Vector3Int(0, 0, 1));
                }
            }
            idx = -1;
            for (int x = 0; x < dimensions.x; x++)
            {
                for (int y = dimensions.y - 1; y >= 0; y--)
                {
                    CheckNeighbourShort(new Vector3Int(x, y, idx + 1), new Vector3Int(0, 0, -1), new Vector3Int(1, 0, 0));
                }
            }
            idx = dimensions.z;
            for (int x = 0; x < dimensions.x; x++)
            {
                for (int y = dimensions.y - 1; y >= 0; y--)
                {
                    CheckNeighbourShort(new Vector3Int(x, y, idx - 1), new Vector3Int(0, 0, 1), new Vector3Int(1, 0, 0));
                }
            }
            // Ends the edge list for the reader.
            packet.Write(false);
        }

        /// <summary>
        /// Routes mod loader hooks to the tracker held by ServerManager, except the misc world data
        /// handlers, which read and write NextBlueprintID directly.
        /// </summary>
        public class Callbacks : ModLoaderInterfaces.IOnUpdate, ModLoaderInterfaces.IModCallbackConsumer, ModLoaderInterfaces.IOnShouldKeepChunkLoaded, ModLoaderInterfaces.IOnGatherAvailableBlueprints, ModLoaderInterfaces.IOnPlayerConnectedLate, ModLoaderInterfaces.IOnActiveColonyChanges, ModLoaderInterfaces.IAfterItemTypesDefined, ModLoaderInterfaces.IOnSaveWorldMisc, ModLoaderInterfaces.IOnLoadWorldMisc
        {
            public void OnActiveColonyChanges(Players.Player player, Colony oldColony, Colony newColony)
            {
                ServerManager.BlueprintTracker.SendAvailableBlueprints(player, newColony);
            }
            public void OnGatherAvailableBlueprints(Players.Player player, Colony colony, List<Blueprint> blueprints)
            {
                ServerManager.BlueprintTracker.OnGatherAvailableBluePrints(player, colony, blueprints);
            }
            /// <summary>
            /// Loads stored blueprints into memory. Its run order against the other named server
            /// load callbacks is declared through these attributes.
            /// </summary>
            [ModLoader.ModCallback("welremex.server.loadblueprints")]
            [ModLoader.ModCallbackDependsOn("welremex.server.endloadplayers")]
            [ModLoader.ModCallbackProvidesFor("welremex.server.endloadcolonies")]
            public void AfterItemTypesDefined()
            {
                foreach(var blueprint in ServerManager.SaveManager.WorldDataBase.ExtractBlueprints())
                {
                    ServerManager.BlueprintTracker.RegisterBlueprint(blueprint);
                }
            }
            public void OnPlayerConnectedLate(Players.Player player)
            {
                ServerManager.BlueprintTracker.SendAvailableBlueprints(player, player.ActiveColony);
            }
            [ModLoader.ModCallback("blueprint_keepsloaded", 1000f)]
            public void OnShouldKeepChunkLoaded(ChunkUpdating.KeepChunkLoadedData data)
            {
                ServerManager.BlueprintTracker.OnShouldKeepChunkLoaded(data);
            }
            public void OnUpdate()
            {
                // The null check makes updates do nothing until ServerManager has a tracker.
                ServerManager.BlueprintTracker?.OnUpdate();
            }
            public void OnSaveWorldMisc(JObject data)
            {
                data["nextBlueprintID"] = ServerManager.BlueprintTracker.NextBlueprintID;
            }

            public void OnLoadWorldMisc(JObject data)
            {
                // A missing or unreadable value falls back to 1. ClaimNextBlueprintID then skips
                // the IDs that are already registered.
                ServerManager.BlueprintTracker.NextBlueprintID = Welremex.Extensions.TryGetAs(data, "nextBlueprintID", out int i) ? i : 1;
            }
        }

        public enum EScanningUpdateResult
        {
            Busy,
            Done
        }
        /// <summary>
        /// Holds one in-progress scan: a 4096-entry type buffer per chunk touched by WorldBounds,
        /// filled across ticks, and then combined by Resolve into a Blueprint cut to the exact
        /// bounds.
        /// </summary>
        public class ScanningBlueprint
        {
            public BlueprintID ID;

            public string Name;
            public Players.Player Creator;
            public ColonyID Colony;
            public BoundsInt WorldBounds;
            /// <summary>
            /// Built from the chunk positions of the two corners. It is used to decide which chunks
            /// to keep loaded.
            /// </summary>
            public BoundsInt WorldBoundsChunk;
            public TimeCycle.GameTimeSpan CreationTime;

            /// <summary>
            /// Keyed by chunk position. Each value records whether that chunk was copied, along
            /// with its block types and entity contexts.
            /// </summary>
            public Hashmap<Vector3Int, ScanningChunk> Chunks;

            public ScanningBlueprint(
                BlueprintID iD,
                string name,
                Players.Player creator,
                ColonyID colony,
                BoundsInt worldBounds,
                TimeCycle.GameTimeSpan creationTime)
            {
                this.CreationTime = creationTime;
                this.ID = iD;
                this.Name = name;
                this.Creator = creator;
                this.Colony = colony;
                this.WorldBounds = worldBounds;

                var atLeastChunk = worldBounds.min.ToChunk();
                var atMostChunk = worldBounds.max.ToChunk();
                this.WorldBoundsChunk = new BoundsInt(atLeastChunk, atMostChunk);

                Chunks = new Hashmap<Vector3Int, ScanningChunk>(10);
                // Stepping by 16 from the min chunk position reaches each chunk position up to the
                // max one, on every axis. For example, min (5,0,5) and max (20,3,5) give chunks
                // (0,0,0) and (16,0,0).
                for(int x = atLeastChunk.x; x <= atMostChunk.x; x += 16)
                {
                    for (int y = atLeastChunk.y; y <= atMostChunk.y; y += 16)
                    {
                        for (int z = atLeastChunk.z; z <= atMostChunk.z; z += 16)
                        {
                            // 4096 entries is one 16×16×16 chunk. Each entry is filled by
                            // chunk-local index.
                            Chunks.Insert(new Vector3Int(x, y, z), new ScanningChunk { Data = new ushort[4096], IsDone = false });
                        }
                    }
                }
            }

            /// <summary>
            /// Tries to read from chunks; returns Done when all chunks are read and Busy when we have to stop, either because the chunk budget of this tick ran out or a chunk is not ready yet
            /// </summary>
            public EScanningUpdateResult OnUpdate(ref int chunksLeftThisTick)
            {
                // Chunks already marked done are skipped, so a scan interrupted by the budget or a
                // missing chunk resumes where it stopped.
                var enumerator = Chunks.GetRawEnumerator();
                while(enumerator.MoveNext())
                {
                    if (!enumerator.CurrentValue.IsDone)
                    {
                        // A chunk that is missing or not yet Ready stops the scan without using
                        // budget. It is retried next tick, with a warning logged each time.
                        if(!World.TryGetChunk(enumerator.CurrentKey, out Chunk chunk) || chunk.DataState != Chunk.ChunkDataState.Ready)
                        {
                            Log.WriteWarning($"Key {enumerator.CurrentKey} not ready; isNull = {chunk == null}, state: {chunk?.DataState}");
                            return EScanningUpdateResult.Busy;
                        }

                        var context = new ScanContext
                        {
                            Buffer = enumerator.CurrentValue.Data,
                        };
                        // Copies the chunk's block types into this chunk's buffer, applying each
                        // type's blueprint setting.
                        chunk.Data.ForeachData<ScanContext>(chunk, ScanContextDelegate, ref context);

                        // Captures context from block entities that provide blueprint context.
                        // Contexts are keyed by the entity's chunk-local position key, and the
                        // dictionary is created only when a first one is found.
                        if(chunk.TryGetEntities(out var entityChunk))
                        {
                            var entities = entityChunk.EntitiesByPosition;
                            for (int i = 0; i < entities.Count; i++)
                            {
                                if (entities.GetValueAtIndexRef(i) is BlockEntities.IBlockEntityBlueprintContext blockBlueprint)
                                {
                                    if (enumerator.CurrentValue.BlockEntityContexts == null)
                                        enumerator.CurrentValue.BlockEntityContexts = new Dictionary<ushort, JToken>();

                                    try
                                    {
                                        // A failing entity is logged and skipped, and the rest of
                                        // the chunk is still scanned.
                                        enumerator.CurrentValue.BlockEntityContexts[entities.GetKeyAtIndex(i)] = blockBlueprint.GetContext();
                                    }
                                    catch (Exception e)
                                    {
                                        Log.WriteException("Exception dealing with blueprintcontext of entity type " + blockBlueprint.GetType().FullName, e);
                                    }
                                }
                            }
                        }

                        enumerator.CurrentValue.IsDone = true;
                        // One budget unit is spent per copied chunk. When the unit just spent was
                        // the last one, the scan returns Busy even if no chunks remain.
                        if (chunksLeftThisTick-- == 1)
                            return EScanningUpdateResult.Busy;
                    }
                }
                return EScanningUpdateResult.Done;
            }
            struct ScanContext
            {
                public ushort[] Buffer;
            }
            /// <summary>
            /// Note: reads over all chunks, not all positions in the blockplaceholders
            /// </summary>
            static void ScanContextDelegate(ref Chunk.DataIteration iteration, ref ScanContext context)
           {
                // Each call covers a run of count cells starting at offset that share one type.
                // For example, offset 100 and count 3 fill entries 100, 101 and 102.
                int offset = iteration.DataOffset;int count = iteration.DataCount;
                ushort type = iteration.DataType;

                var bsa = ItemTypes.GetType(type).BlueprintsSetting;
                // Skip stores type 0 for the run, and ParseAs stores the configured replacement.
                // Any other action keeps the original type.
                switch (bsa.Action)
                {
                    case ItemTypes.BlueprintsSetting.EAction.Skip:
                        type = 0;
                        break;
                    case ItemTypes.BlueprintsSetting.EAction.ParseAs:
                        type = bsa.ParseType;
                        break;
                }
                while (count-- > 0)
                {
                    context.Buffer[offset++] = type;
                }
            }

            public Blueprint Resolve()
            {
                // Each axis is one larger than Size, and the loops read every cell from
                // WorldBounds.min up to min + Size inclusive.
                var dimensions = WorldBounds.Size + 1;
                ushort[] buffer = new ushort[dimensions.x * dimensions.y * dimensions.z];

                int i = 0;
                // The order is x outer, y middle, z inner, so buffer[i] sits at index x·dy·dz +
                // y·dz + z. GatherEdgesPacket and the entity index below use the same layout.
                for (int x = 0; x < dimensions.x; x++)
                {
                    for (int y = 0; y < dimensions.y; y++)
                    {
                        for (int z = 0; z < dimensions.z; z++)
                        {
                            var location = new Vector3Int(x, y, z) + WorldBounds.min;

                            var chunk = location.ToChunk();
                            // Every chunk touched by WorldBounds was added by the constructor, so
                            // each location has a buffer to read from.
                            Chunks.TryGetValue(chunk, out var cc);
                            var type = cc.Data[location.ToChunkLocal().Index];

                            buffer[i++] = type;
                        }
                    }
                }

                // Entity contexts are re-keyed from chunk-local keys to flat blueprint indices.
                var blockEntityContexts = new Dictionary<Int32, JToken>();
                {
                    var enumerator = Chunks.GetRawEnumerator();
                    while (enumerator.MoveNext())
                    {
                        if (enumerator.CurrentValue.BlockEntityContexts != null)
                        {
                            foreach (var kvp in enumerator.CurrentValue.BlockEntityContexts)
                            {
                                // The chunk-local key is converted back to a world position using
                                // the chunk position as origin.
                                var position = new Vector3Byte(kvp.Key).ToWorld(enumerator.CurrentKey);
                                // Scanned chunks usually reach past the selection, so only
                                // entities inside WorldBounds are kept.
                                if (WorldBounds.Contains(position))
                                {
                                    var relative = position - WorldBounds.min;

                                    // Example: with dimensions (3,2,4) and relative position
                                    // (1,1,2), the index is 8 + 4 + 2 = 14.
                                    var r = relative.x * dimensions.y * dimensions.z + relative.y * dimensions.z + relative.z;

                                    blockEntityContexts[r] = kvp.Value;
                                }
                            }
                        }
                    }

                    // The flat type buffer is handed to the palette, and the blueprint is built
                    // from it with the entity contexts.
                    var palette = Blueprint.Palette.New(buffer);

                    return new Blueprint(ID, Name, Creator, Colony, dimensions, palette, CreationTime, blockEntityContexts);
                }
            }
            /// <summary>
            /// Per-chunk scan state. IsDone is set only after a full copy.
            /// </summary>
            public struct ScanningChunk
            {
                public bool IsDone;
                public ushort[] Data;
                /// <summary>
                /// Stays null when the chunk had no block entity providing blueprint context.
                /// Resolve checks for that.
                /// </summary>
                public Dictionary<ushort, JToken> BlockEntityContexts;
            }
        }
    }
}
