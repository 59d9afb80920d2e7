using Newtonsoft.Json.Linq;
using Shared.Networking;
using Welremex;
using Vector3Int = Welremex.Vector3Int;

namespace NetworkUI
{
    // The text shown on sign blocks.
    public static class SignText
    {
        // How a sign type shows its text: its "sign" behaviour settings, passed to clients as written.
        public class Config
        {
            public JObject Settings;

            public Config(JObject settings)
            {
                Settings = settings;
            }
        }

        public static void SendText(Players.Player player, Vector3Int position, string text, Config config)
        {
            using (ByteBuilder builder = ByteBuilder.Get())
            {
                builder.Write(ClientMessageType.SignText);
                builder.WriteVariable(position);
                builder.WriteOptionalString(text);
                JSONHelper.SerializeTokenToMemory(builder, config.Settings);
                NetworkWrapper.Send(builder, player);
            }
        }

        // Text null: the sign shows nothing.
        public static void SendClearText(Players.Player player, Vector3Int position)
        {
            using (ByteBuilder builder = ByteBuilder.Get())
            {
                builder.Write(ClientMessageType.SignText);
                builder.WriteVariable(position);
                builder.WriteOptionalString(null);
                NetworkWrapper.Send(builder, player);
            }
        }
    }
}
