/*
 * Dispatches slash commands to handler objects found by reflection. The first time the handler
 * list is needed, every class in the loaded mod assemblies that implements IChatCommand and
 * carries ChatCommandAutoLoaderAttribute is created once and kept. TryRunCommand offers each line
 * to the handlers in that order until one accepts it. TryMatchColony resolves colony arguments for
 * commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Welremex;

namespace Chatting
{
    // Runs chat commands: every [ChatCommandAutoLoader] IChatCommand in the loaded assemblies, asked in turn.
    public static class CommandManager
    {
        static List<IChatCommand> commands;

        static List<IChatCommand> Commands
        {
            get
            {
                if (commands == null)
                {
                    commands = new List<IChatCommand>();
                    // The list is built lazily on first use, so only mods already loaded by then
                    // contribute commands.
                    foreach (Type type in ModLoader.LoadedMods.Where(mod => mod.HasAssembly).SelectMany(mod => mod.LoadedAssemblyTypes))
                    {
                        // Null entries are skipped, and the attribute must be on the class itself,
                        // since inherited attributes are not checked.
                        if (type != null && type.IsClass && !type.IsAbstract && typeof(IChatCommand).IsAssignableFrom(type) && type.IsDefined(typeof(ChatCommandAutoLoaderAttribute), false))
                            commands.Add((IChatCommand)Activator.CreateInstance(type, true));
                    }
                    Log.Write("Loaded {0} chat commands", commands.Count);
                }
                return commands;
            }
        }

        // Returns whether a command handled the line.
        public static bool TryRunCommand(Players.Player player, string chat)
        {
            // Runs of spaces yield no empty words. For example, "/give  stone 5" splits to
            // "/give", "stone", "5". The first word keeps its slash.
            List<string> splits = chat.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
            foreach (IChatCommand command in Commands)
            {
                // The first handler that returns true stops the search, so registration order
                // decides between handlers that accept the same line.
                if (command.TryDoCommand(player, chat, splits))
                    return true;
            }
            return false;
        }

        // Finds a colony of the player by ID or name.
        public static bool TryMatchColony(Players.Player player, string text, bool sendFeedback, out Colony colony)
        {
            for (int i = 0; i < player.ColonyGroups.Count; i++)
            {
                var colonies = player.ColonyGroups[i].Colonies;
                for (int j = 0; j < colonies.Count; j++)
                {
                    colony = colonies[j];
                    // The text matches either the decimal ID or the name ignoring case. For
                    // example, "7" matches ID 7. The first match in group order wins.
                    if (colony.ColonyID.Value.ToString() == text || string.Equals(colony.Name, text, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            colony = null;
            if (sendFeedback)
                Chat.Send(player, "No colony of yours matches " + text);
            return false;
        }
    }
}
