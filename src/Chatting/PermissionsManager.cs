/*
 * Grants command permissions by player name from a JSON file that is read on first use and kept
 * for the process lifetime. A missing file gives an empty table, so every check fails.
 * CheckAndWarnPermission tells the player which permission they lack, and only after a pass does
 * it disable achievements when asked.
 */
using System.Collections.Generic;
using System.IO;
using Welremex;

namespace Chatting
{
    // Permissions per player name from gamedata/settings/permissions.json ({"name": ["debug", "debug.wand", "*"]});
    // a key grants itself and every key below it.
    public static class PermissionsManager
    {
        const string FilePath = "gamedata/settings/permissions.json";
        static Dictionary<string, List<string>> permissions;

        static bool HasPermission(Players.Player player, string permission)
        {
            if (permissions == null)
            {
                // The file is read only once, so edits made later are not seen until the process
                // restarts.
                permissions = File.Exists(FilePath) ? JSONHelper.DeserializeToToken(FilePath).ToObject<Dictionary<string, List<string>>>() : new Dictionary<string, List<string>>();
            }
            // The lookup uses the dictionary's default string comparison, which is case-sensitive.
            if (!permissions.TryGetValue(player.Name, out List<string> granted))
                return false;
            foreach (string key in granted)
            {
                // Matching is by dotted prefix: "debug" grants "debug.wand" but not "debugger".
                // "*" grants everything.
                if (key == "*" || key == permission || permission.StartsWith(key + "."))
                    return true;
            }
            return false;
        }

        public static bool CheckAndWarnPermission(Players.Player player, string permission, bool needsAchievementsDisabled)
        {
            if (!HasPermission(player, permission))
            {
                Chat.Send(player, "You lack the permission " + permission);
                return false;
            }
            // Achievements are disabled only when the permission check passed.
            if (needsAchievementsDisabled)
                player.SetAchievementsDisabled();
            return true;
        }
    }
}
