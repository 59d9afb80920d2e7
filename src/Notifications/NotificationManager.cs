/*
 * Keeps, for each colony group, a list of pending notifications and pushes the whole list to
 * clients. Each notification is a localization key with one argument. TriggerNPCDiedNotification
 * appends an entry and resends the list to the owners who have that group active. OnAction removes
 * one entry or all of them for a player's active group and resends to that player.
 * SendOnColonyChange is the only method that builds the packet, so every change goes out as the
 * full list.
 */
using System.Collections.Generic;
using NPC;
using Shared.Notifications;
using Shared.Networking;
using Welremex;

namespace Notifications
{
    // Notifications per colony group (a localization key and its argument), shown to owners viewing the group.
    public class NotificationManager
    {
        public enum EAction : byte
        {
            Dismiss,
            DismissAll,
        }

        /// <summary>
        /// Lists are created on first use and never removed, so a group emptied by DismissAll keeps
        /// an empty list that later notifications append to.
        /// </summary>
        readonly Dictionary<ColonyGroup, List<(string key, string argument)>> notifications = new Dictionary<ColonyGroup, List<(string, string)>>();

        public void TriggerNPCDiedNotification(ColonyID colonyID, NPCDeath.EReason reason, NPCType type)
        {
            if (!ServerManager.ColonyTracker.TryGet(colonyID, out Colony colony))
                return;
            ColonyGroup group = colony.ColonyGroup;
            if (!notifications.TryGetValue(group, out var list))
                notifications[group] = list = new List<(string, string)>();
            // The key ends with the death reason's enum name in lower case; the argument is the
            // NPC type's Type value as text.
            list.Add(("notification.npcdied." + reason.ToString().ToLowerInvariant(), type.Type.ToString()));
            for (int i = 0; i < group.Owners.Count; i++)
            {
                if (group.Owners[i].ActiveColonyGroup == group)
                    SendOnColonyChange(group.Owners[i], group);
            }
        }

        public void SendOnColonyChange(Players.Player player, ColonyGroup group)
        {
            using (ByteBuilder builder = ByteBuilder.Get())
            {
                builder.Write(ClientMessageType.Notifications);
                // A null group, or a group with no list yet, sends a count of 0, the same packet
                // as an empty list.
                if (group == null || !notifications.TryGetValue(group, out var list))
                {
                    builder.WriteVariable(0);
                }
                else
                {
                    builder.WriteVariable(list.Count);
                    foreach (var (key, argument) in list)
                    {
                        builder.Write(key);
                        builder.Write(argument);
                    }
                }
                NetworkWrapper.Send(builder, player);
            }
        }

        // u8 action, then for Dismiss the var int index.
        public void OnAction(Players.Player player, ByteReader data)
        {
            ColonyGroup group = player.ActiveColonyGroup;
            EAction action = (EAction)data.ReadU8();
            if (group == null || !notifications.TryGetValue(group, out var list))
                return;
            if (action == EAction.DismissAll)
            {
                list.Clear();
            }
            else
            {
                // Any action byte other than DismissAll is handled as Dismiss and reads an index;
                // an index outside 0..Count-1 removes nothing, but the list is still resent.
                int index = data.ReadVariableInt();
                if (index >= 0 && index < list.Count)
                    list.RemoveAt(index);
            }
            SendOnColonyChange(player, group);
        }
    }
}
