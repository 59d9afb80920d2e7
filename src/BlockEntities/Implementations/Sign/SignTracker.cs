/*
 * Keeps a position-indexed registry of sign blocks, sends their text to nearby players and handles
 * the popups used to read and edit it. The sign item types and their configs are gathered once
 * from every item type with a "sign" behaviour. Instances are created when a sign block is placed,
 * loaded from chunk data or first clicked, and are removed when the block changes to a non-sign.
 * SignSender records which signs each player already has, so text is sent only on entering range
 * or after an edit. Callbacks turns right-clicks and popup button presses into the read and edit
 * menus, checking colony ownership at each step.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using BlockEntities.Helpers;

using BlockEntities.Implementations;

using Welremex;
using Welremex.Collections;

using Newtonsoft.Json.Linq;

using NetworkUI;
using static NetworkUI.SignText;
using NetworkUI.Items;

using Shared;

using UnityEngine;
using TMPro;

using Vector3Int = Welremex.Vector3Int;

namespace BlockEntities.Implementations.Sign
{
    [BlockEntityAutoLoader]
    public class SignTracker : ILoadedWithDataByPositionType, IChangedWithType, IMultiBlockEntityMapping, IEntityManager
    {
        /// <summary>
        /// Pairs a sign item type with the Config parsed from that type's "sign" behaviour JSON;
        /// the config travels with every text send.
        /// </summary>
        public struct SignType
        {
            public ItemTypes.ItemType Type;
            public Config Config;

            public SignType(ItemTypes.ItemType type, JObject config)
            {
                Type = type;
                Config = new Config(config);
            }
        }

        public SignType[] Types { get; }
        public Dictionary<ItemTypes.ItemType, SignType> SignTypes { get; }

        public InstanceTracker<SignInstance> Tracker { get; }
        public IEnumerable<ItemTypes.ItemType> TypesToRegister => SignTypes.Keys;

        /// <summary>
        /// Scans every registered item type once and keeps those whose "sign" behaviour lookup
        /// yields a non-null config. Rotatable types are skipped with a warning, so only their
        /// non-rotatable subtypes can be signs.
        /// </summary>
        public SignTracker()
        {
            Tracker = new InstanceTracker<SignInstance>(6);

            List<SignType> types = new List<SignType>();
            foreach ((ItemTypes.ItemType item, JObject signConfig) in ItemTypes._TypeByUShort.Select(pair => {JObject config; pair.Value.HasBehaviour("sign", out config); return (pair.Value, config);}).Where(pair => pair.config != null))
            {
                if(item.IsRotatable)
                {
                    Log.WriteWarning($"Type {item.Name} has sign behaviour, but is rotatable. Unsupported. Add behaviour to subtypes");
                    continue;
                }
                types.Add(new SignType(item, signConfig));
            }
            Types = types.ToArray();
            SignTypes = types.ToDictionary(pair => pair.Type, pair => pair);
        }

        /// <summary>
        /// Fails when the position is already tracked; callers add the instance to the chunk only
        /// on success, so the tracker and chunk stay in step.
        /// </summary>
        public bool TryRegisterSign(Vector3Int position, SignInstance instance)
        {
            return Tracker.TryAdd(position, instance);
        }

        public bool UnregisterSign(Vector3Int position)
        {
            return Tracker.TryRemove(position);
        }

        public bool TryGetSign(Vector3Int position, out SignInstance sign)
        {
            return Tracker.TryGetValue(position, out sign);
        }

        public bool IsSign(ItemTypes.ItemType type, out SignType result)
        {
            return SignTypes.TryGetValue(type, out result);
        }

        public bool IsSign(ushort type, out SignType result)
        {
            return IsSign(ItemTypes.GetType(type), out result);
        }

        /// <summary>
        /// Keeps the tracker, chunk entities and clients consistent when a block changes type. An
        /// old sign is torn down in three steps: removed from the position tracker, removed from
        /// the chunk, then cleared on every client that knew it. A new sign starts with empty text.
        /// </summary>
        public void OnChangedWithType(Chunk chunk, BlockChangeRequestOrigin requestOrigin, Vector3Int blockPosition, ItemTypes.ItemType typeOld, ItemTypes.ItemType typeNew)
        {
            bool oldIsSign = IsSign(typeOld, out _);
            bool newIsSign = IsSign(typeNew, out SignType newType);

            // When both types are signs the existing instance, with its text and owner, stays in
            // place.
            if(oldIsSign && newIsSign) //nothing to remove, skip
            {
                return;
            }

            // Removal happens only if the chunk actually holds a SignInstance at this spot;
            // otherwise nothing is unregistered or cleared.
            if (oldIsSign && chunk.TryGetEntities(out BlockEntityTracker.EntityChunk trackedChunk) && trackedChunk.TryGet<SignInstance>(blockPosition.ToChunkLocal(), out SignInstance instance))
            {
                UnregisterSign(blockPosition);
                trackedChunk.Remove(blockPosition);
                SignSender.Sender.ForceClear(blockPosition);
            }

            if (newIsSign)
            {
                SignInstance signInstance;
                // A change that resolves to a colony makes a sign only that colony can edit; a
                // player with no resolvable colony makes an unowned sign, which anyone may edit.
                // Other origins create no instance.
                if (requestOrigin.TryResolveToColony(out Colony colony))
                {
                    signInstance = new SignInstance(colony, newType, "");
                }
                else if (requestOrigin.AsPlayer != null)
                {
                    signInstance = new SignInstance(newType, "");
                }
                else
                {
                    return;
                }

                if (TryRegisterSign(blockPosition, signInstance))
                {
                    chunk.GetOrAllocateEntities().Add(blockPosition, signInstance);
                }
            }
        }

        /// <summary>
        /// Rebuilds a sign from saved chunk bytes, reading the fields in the order SerializeToBytes
        /// writes them: a variable-length owner colony id, then an optional text string. Null
        /// readers, unknown types and non-sign types are ignored.
        /// </summary>
        public void OnLoadedWithDataPosition(Chunk chunk, Vector3Int blockPosition, ushort type, ByteReader reader)
        {
            if(reader == null)
            {
                return;
            }

            if(!ItemTypes.TryGetType(type, out var itemType))
            {
                return;
            }

            if(!IsSign(itemType, out SignType signType))
            {
                return;
            }

            ColonyID ownerID = new ColonyID(reader.ReadVariableInt());
            string text = reader.ReadOptionalString();
            // Null or whitespace-only text is normalised to an empty string.
            if (string.IsNullOrWhiteSpace(text))
            {
                text = "";
            }

            SignInstance instance;
            // Id 0 is what SerializeToBytes writes for an unowned sign. A positive id whose colony
            // cannot be found also produces an unowned, freely editable sign.
            if (ownerID.Value > 0 && ServerManager.ColonyTracker.TryGet(ownerID, out Colony owner))
            {
                instance = new SignInstance(owner, signType, text);
            }
            else
            {
                instance = new SignInstance(signType, text);
            }

            if (TryRegisterSign(blockPosition, instance))
            {
                chunk.GetOrAllocateEntities().Add(blockPosition, instance);
            }
        }

        /// <summary>
        /// Streams sign text to players. Each player's tracker holds the positions already sent, so
        /// a scan only sends signs that are new to that player. Edits go out through ForceSend and
        /// removals through ForceClear. Sender holds the last constructed instance for use by the
        /// other classes.
        /// </summary>
        public class SignSender : ModLoaderInterfaces.IOnPlayerMoved2, ModLoaderInterfaces.IModCallbackConsumer, ModLoaderInterfaces.IOnPlayerConnectedLate, ModLoaderInterfaces.IOnPlayerDisconnected
        {
            public SignTracker tracker;
            public StructList<PlayerTracker> playerSignTrackers;

            public static SignSender Sender;
            /// <summary>
            /// Used two ways: the movement scan covers a box of ±30 on each axis, while ForceSend
            /// uses true distance. For example, a sign offset (25, 25, 0) from the camera lies
            /// inside the box but is about 35.4 away, so ForceSend skips it.
            /// </summary>
            public static int SignSendRadius = 30;

            public class PlayerTracker
            {
                public Players.Player player;
                /// <summary>
                /// Maps each sign position this player has received to the usedByte value of the
                /// scan that last saw it.
                /// </summary>
                public Hashmap<Vector3Int, byte> knownSigns = new Hashmap<Vector3Int, byte>(10);
                public StructList<Vector3Int> toClear;
                /// <summary>
                /// Generation marker. After each ClearUnused every remaining entry equals usedByte,
                /// and the value is then incremented. Wrapping from 255 to 0 therefore never
                /// matches a stale entry.
                /// </summary>
                public byte usedByte;

                public PlayerTracker(Players.Player player)
                {
                    this.player = player;
                    toClear = new StructList<Vector3Int>(10);
                }

                /// <summary>
                /// Clears every sign that the latest scan did not re-mark. Example: with usedByte
                /// 3, an entry still holding 2 was out of range this time, so the client is told to
                /// clear it and the entry is dropped. Positions are collected into toClear first so
                /// knownSigns is not modified while its enumerator is live.
                /// </summary>
                public void ClearUnused()
                {
                    var enumerator = knownSigns.GetRawEnumerator();
                    while (enumerator.MoveNext())
                    {
                        if (enumerator.CurrentValue != usedByte)
                        {
                            toClear.Add(enumerator.CurrentKey);
                        }
                    }
                    if (toClear.Count > 0)
                    {
                        for (int i = 0; i < toClear.Count; i++)
                        {
                            SignText.SendClearText(player, toClear[i]);
                            knownSigns.Remove(toClear[i]);
                        }
                        // Empties the reusable list so the next call starts with no positions.
                        toClear.ClearBlittables();
                    }
                }

                /// <summary>
                /// Sends a clear only if this player had actually received the sign.
                /// </summary>
                public void ClearForced(Vector3Int position)
                {
                    if(knownSigns.Remove(position, out byte removedByte))
                    {
                        SignText.SendClearText(player, position);
                    }
                }

                /// <summary>
                /// A sign already known is only re-marked and its text is not sent again; changed
                /// text reaches clients through SendForced instead.
                /// </summary>
                public void SendIfUnknown(Vector3Int position, SignInstance instance)
                {
                    if(knownSigns.TryFindInternalEntryIndex(position, out int index))
                    {
                        knownSigns.UnsafeGetValue(index) = usedByte;
                        return;
                    }
                    SignText.SendText(player, position, instance.Text, instance.Type.Config);
                    knownSigns.Insert(position, usedByte);
                }

                /// <summary>
                /// Always resends the text, whether or not the player already knew the sign, and
                /// marks it for the current scan so ClearUnused keeps it.
                /// </summary>
                public void SendForced(Vector3Int position, SignInstance instance)
                {
                    if (knownSigns.TryFindInternalEntryIndex(position, out int index))
                    {
                        knownSigns.UnsafeGetValue(index) = usedByte;
                    }
                    else
                    {
                        knownSigns.Insert(position, usedByte);
                    }
                    SignText.SendText(player, position, instance.Text, instance.Type.Config);
                }
            }

            public SignSender()
            {
                playerSignTrackers = new StructList<PlayerTracker>(10);
                Sender = this;
            }

            /// <summary>
            /// Runs a full scan only when the camera enters a different voxel. Signs in the box
            /// around the camera are sent if new, any known sign left unmarked is cleared, then the
            /// generation advances. The tracker is resolved lazily and the method does nothing
            /// until it is available.
            /// </summary>
            public void OnPlayerMoved2(Players.Player player, Vector3 oldStandingPosition, Vector3 oldCameraPosition)
            {
                if (tracker == null && !ServerManager.BlockEntityCallbacks.TryGetAutoLoadedInstance(out tracker))
                {
                    return;
                }
                Vector3Int oldVoxelPosition = new Vector3Int(oldCameraPosition);
                Vector3Int newVoxelPosition = player.PositionVoxelCamera;
                if (oldVoxelPosition == newVoxelPosition)
                {
                    return;
                }
                PlayerTracker playerTracker = GetOrCreatePlayerTracker(player);
                Vector3Int from = (newVoxelPosition - SignSendRadius);
                Vector3Int to = (newVoxelPosition + SignSendRadius);
                this.tracker.Tracker.Foreach(from, to, ForeachSign, ref playerTracker);
                playerTracker.ClearUnused();
                playerTracker.usedByte++;
            }

            /// <summary>
            /// Goes through every connected player regardless of distance; players who never
            /// received the sign are left alone.
            /// </summary>
            public void ForceClear(Vector3Int position)
            {
                for(int i = 0; i < playerSignTrackers.Count; i++)
                {
                    var tracker = playerSignTrackers.GetAt(i);
                    tracker.ClearForced(position);
                }
            }

            /// <summary>
            /// Pushes edited text to players whose camera is closer than SignSendRadius. Players
            /// farther away get it on a later movement scan once they come near, since the sign is
            /// not yet in their known set.
            /// </summary>
            public void ForceSend(Vector3Int position, SignInstance instance)
            {
                for (int i = 0; i < playerSignTrackers.Count; i++)
                {
                    var playerTracker = playerSignTrackers.GetAt(i);
                    var player = playerTracker.player;

                    if ((position.Vector - player.PositionCamera).sqrMagnitude >= (SignSendRadius * SignSendRadius))
                    {
                        continue;
                    }

                    playerTracker.SendForced(position, instance);
                }
            }

            /// <summary>
            /// Static scan callback; the player's tracker reaches it through the ref argument.
            /// </summary>
            private static void ForeachSign(Vector3Int signPosition, SignInstance instance, ref PlayerTracker playerTracker)
            {
                playerTracker.SendIfUnknown(signPosition, instance);
            }

            /// <summary>
            /// Sends the initial set of signs around the joining player. Unlike a movement scan, it
            /// neither clears anything nor advances usedByte.
            /// </summary>
            public void OnPlayerConnectedLate(Players.Player player)
            {
                if (tracker == null && !ServerManager.BlockEntityCallbacks.TryGetAutoLoadedInstance(out tracker))
                {
                    return;
                }

                PlayerTracker playerTracker = GetOrCreatePlayerTracker(player);
                Vector3Int from = (player.PositionVoxelCamera - SignSendRadius);
                Vector3Int to = (player.PositionVoxelCamera + SignSendRadius);
                tracker.Tracker.Foreach(from, to, ForeachSign, ref playerTracker);
            }

            /// <summary>
            /// Linear search by player reference from the end of the list; creates and appends a
            /// tracker when none exists.
            /// </summary>
            public PlayerTracker GetOrCreatePlayerTracker(Players.Player player)
            {
                for (int i = playerSignTrackers.Count - 1; i >= 0; i--)
                {
                    PlayerTracker tracker = playerSignTrackers.GetAt(i);
                    if (tracker.player == player)
                    {
                        return tracker;
                    }
                }

                var newTracker = new PlayerTracker(player);
                playerSignTrackers.Add(newTracker);
                return newTracker;
            }

            /// <summary>
            /// Drops the player's tracker and its record of known signs, so a reconnect starts
            /// empty and everything in range is sent again.
            /// </summary>
            public void OnPlayerDisconnected(Players.Player player)
            {
                for (int i = playerSignTrackers.Count - 1; i >= 0; i--)
                {
                    if (playerSignTrackers.GetAt(i).player == player)
                    {
                        playerSignTrackers.RemoveAt(i);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Per-block sign state. A null OwnerColony means anyone may edit; otherwise only players
        /// who own that colony may. The instance keeps its chunk loaded, is saved with the chunk
        /// and carries its text into blueprints.
        /// </summary>
        public class SignInstance : IBlockEntitySerializable, IBlockEntityKeepLoaded, IBlockEntityBlueprintContext
        {
            public Colony OwnerColony;
            public SignType Type;
            public string Text;

            public SignInstance(Colony Owner, SignType signType, string text)
            {
                OwnerColony = Owner;
                Type = signType;
                Text = text;
            }

            public SignInstance(SignType signType, string text)
            {
                OwnerColony = null;
                Type = signType;
                Text = text;
            }

            public void OnClicked(Players.Player player, Vector3Int blockPosition)
            {
                if (player == null)
                {
                    return;
                }

                //send a menu. Only mark the public part (the current text) if the player can write it
                bool canWrite = OwnerColony == null || player.OwnsColony(OwnerColony);

                JObject storage = new JObject();
                if (canWrite)
                {
                    storage.SetAs("x", blockPosition.x);
                    storage.SetAs("y", blockPosition.y);
                    storage.SetAs("z", blockPosition.z);
                }

                storage["header"] = "popup.signs.header";

                NetworkMenu menu = new NetworkMenu(storage);
                menu.Items.Add(new Label(new LabelData(Text, ELabelAlignment.MiddleCenter, 18, LabelData.ELocalizationType.None)) { Width = 405 });
                if (canWrite)
                {
                    // 142.5 matches (405 − 120) / 2, the 405 label width minus the 120 button
                    // width, halved.
                    menu.Items.Add(new ButtonCallback("sign.textedit", new LabelData("popup.signs.edit"), width: 120, height: 30) { InsetLeft=142.5f});
                }

                NetworkMenuManager.SendServerPopup(player, menu);

            }

            /// <summary>
            /// Opens the editor with the current text prefilled under "sign.text", the same key
            /// OnTryConfirmEdit reads the submitted text from. The ownership check is repeated here
            /// so the editor is never shown to a non-owner.
            /// </summary>
            public void SendEditMenu(Players.Player player, Vector3Int blockPosition)
            {
                if (player == null)
                {
                    return;
                }

                if (OwnerColony != null && !player.OwnsColony(OwnerColony))
                {
                    return;
                }

                JObject storage = new JObject();
                storage.SetAs("sign.text", Text);

                storage.SetAs("x", blockPosition.x);
                storage.SetAs("y", blockPosition.y);
                storage.SetAs("z", blockPosition.z);

                storage["header"] = "popup.signs.header";

                NetworkMenu menu = new NetworkMenu(storage);
                // 102.5 matches (405 − 200) / 2 for the 200-wide field.
                menu.Items.Add(new InputField("sign.text", 200, 120) { Multiline = true, Alignment=TextAlignmentOptions.Center, InsetLeft=102.5f});
                menu.Items.Add(new ButtonCallback("sign.textconfirm", new LabelData("popup.signs.apply"), width: 120, height: 30) { InsetLeft = 142.5f });
                NetworkMenuManager.SendServerPopup(player, menu);

            }

            public EKeepChunkLoadedResult OnKeepChunkLoaded(Vector3Int blockPosition)
            {
                return EKeepChunkLoadedResult.YesLong;
            }

            /// <summary>
            /// Writes 0 for an unowned sign, which the loader treats as no owner. The field order
            /// must stay in step with OnLoadedWithDataPosition.
            /// </summary>
            public ESerializeEntityResult SerializeToBytes(Chunk chunk, Vector3Byte blockPosition, ByteBuilder builder)
            {
                builder.WriteVariable(OwnerColony?.ColonyID.Value ?? 0);
                builder.WriteOptionalString(Text);
                return ESerializeEntityResult.WroteData | ESerializeEntityResult.LoadChunkOnStartup;
            }

            /// <summary>
            /// Stores an empty string in place of null.
            /// </summary>
            public void UpdateText(string v)
            {
                Text = v is null ? "" : v;
            }

            /// <summary>
            /// Blueprint context holds only the text, so copies carry no owner colony.
            /// </summary>
            public JToken GetContext()
            {
                return new JObject { { "text", Text } };
            }

            /// <summary>
            /// The rotation is ignored; a context that is not a JSON object leaves the text
            /// unchanged.
            /// </summary>
            public void SetContext(VoxelSide rotated, JToken context)
            {
                if (context is JObject obj) Text = ((JToken) obj).Value<string>("text");
            }
        }


        /// <summary>
        /// Turns player input into sign actions: a right-click opens the read popup, and the two
        /// popup buttons open the editor and apply edits. The tracker is resolved lazily on first
        /// use.
        /// </summary>
        public class Callbacks : ModLoaderInterfaces.IOnPlayerClicked, ModLoaderInterfaces.IModCallbackConsumer, ModLoaderInterfaces.IOnPlayerPushedNetworkUIButton
        {
            public SignTracker tracker = null;

            public void OnPlayerClicked(Players.Player player, PlayerClickedData click)
            {
                // Non-short-circuit ORs: every test is evaluated. Only a plain right-click on a
                // block whose use is still Reserved gets past this check.
                if (click.IsHoldingButton
                | click.ClickType != PlayerClickedData.EClickType.Right
                | click.HitType != PlayerClickedData.EHitType.Block
                | click.ConsumedType != PlayerClickedData.EConsumedType.Reserved)
                {
                    return;
                }

                if (tracker == null && !ServerManager.BlockEntityCallbacks.TryGetAutoLoadedInstance(out tracker))
                {
                    return;
                }

                PlayerClickedData.VoxelHit hit = click.GetVoxelHit();

                if (!tracker.IsSign(hit.TypeHit, out _))
                {
                    return;
                }

                // A sign block with no entity yet gets one on first click, owned by the clicker's
                // active colony. A player without an active colony gets no popup, and the click is
                // not consumed.
                if(!World.TryGetEntity<SignInstance>(hit.BlockHit, out var instance))
                {
                    if(player.ActiveColony != null)
                    {
                        instance = new SignInstance(player.ActiveColony, tracker.SignTypes[ItemTypes.GetType(hit.TypeHit)], "");
                        tracker.TryRegisterSign(hit.BlockHit, instance);
                        World.TryGetChunk(hit.BlockHit.ToChunk(), out var chunk);
                        chunk.GetOrAllocateEntities().Add(hit.BlockHit, instance);
                    }
                    else
                    {
                        return;
                    }
                }

                // Marks the click as used so it is not treated as a normal block interaction.
                click.ConsumedType = PlayerClickedData.EConsumedType.UsedAsTool;
                instance.OnClicked(player, hit.BlockHit);
            }

            public void OnPlayerPushedNetworkUIButton(ButtonPressCallbackData data)
            {
                if (data.ButtonIdentifier == "sign.textedit")
                {
                    OnTryStartEdit(data);
                }
                else if (data.ButtonIdentifier == "sign.textconfirm")
                {
                    OnTryConfirmEdit(data);
                }
            }

            /// <summary>
            /// Reads the target position from the popup storage, which OnClicked fills only for
            /// players allowed to write. Ownership is checked again here rather than relying on the
            /// popup.
            /// </summary>
            public void OnTryStartEdit(ButtonPressCallbackData data)
            {
                if (tracker == null && !ServerManager.BlockEntityCallbacks.TryGetAutoLoadedInstance(out tracker))
                {
                    return;
                }

                Vector3Int position = new Vector3Int(
                    data.Storage.Value<int>("x"),
                    data.Storage.Value<int>("y"),
                    data.Storage.Value<int>("z")
                    );

                if (!tracker.TryGetSign(position, out var sign))
                {
                    Log.WriteWarning($"Got sign edit for position {position} from player {data.Player}, but no instance for it is found");
                    return;
                }

                if(sign.OwnerColony != null && !data.Player.OwnsColony(sign.OwnerColony))
                {
                    return;
                }

                sign.SendEditMenu(data.Player, position);
            }

            /// <summary>
            /// Applies submitted text after the same lookup and ownership checks as the edit start.
            /// It then marks the chunk dirty so the new text is picked up for saving, and pushes it
            /// to nearby players.
            /// </summary>
            public void OnTryConfirmEdit(ButtonPressCallbackData data)
            {
                if (tracker == null && !ServerManager.BlockEntityCallbacks.TryGetAutoLoadedInstance(out tracker))
                {
                    return;
                }

                Vector3Int position = new Vector3Int(
                    data.Storage.Value<int>("x"),
                    data.Storage.Value<int>("y"),
                    data.Storage.Value<int>("z")
                    );

                if (!tracker.TryGetSign(position, out var sign))
                {
                    Log.WriteWarning($"Got sign edit for position {position} from player {data.Player}, but no instance for it is found");
                    return;
                }

                if (sign.OwnerColony != null && !data.Player.OwnsColony(sign.OwnerColony))
                {
                    return;
                }

                sign.UpdateText(data.Storage.Value<string>("sign.text"));
                if(World.TryGetChunk(position.ToChunk(), out var chunk))
                {
                    chunk.SetDirty();
                }
                SignSender.Sender.ForceSend(position, sign);
            }
        }
    }
}
