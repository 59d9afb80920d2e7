using System.Collections.Generic;
using Shared.Networking;
using Welremex;
using Welremex.Mods.BaseGame.Localization;

// Sentences per locale, for what the server says to players, and the locale data clients request.
public static class Localization
{
    const string DefaultLocale = "en-US";

    static readonly Dictionary<string, LocaleTable> locales = new Dictionary<string, LocaleTable>();

    static LocaleTable GetLocale(string locale)
    {
        if (!locales.TryGetValue(locale, out LocaleTable table))
            locales[locale] = table = LocaleTable.Load(locale);
        return table;
    }

    // The sentence of the key in the locale, else in the default locale, else the key itself.
    public static string GetSentence(string locale, string key)
    {
        if (locale != null && GetLocale(locale).Sentences.TryGetValue(key, out string sentence))
            return sentence;
        return GetLocale(DefaultLocale).Sentences.TryGetValue(key, out sentence) ? sentence : key;
    }

    // Reads the client's locale, remembers it and replies with that locale's sentences.
    public static void LocaleRequest(Players.Player player, ByteReader data)
    {
        string locale = data.ReadString();
        player.LastKnownLocale = locale;
        Dictionary<string, string> sentences = GetLocale(locale).Sentences;
        using (ByteBuilder builder = ByteBuilder.Get())
        {
            builder.Write(ClientMessageType.LocaleData);
            builder.Write(locale);
            builder.WriteVariable(sentences.Count);
            foreach (var pair in sentences)
            {
                builder.Write(pair.Key);
                builder.Write(pair.Value);
            }
            NetworkWrapper.Send(builder, player);
        }
    }
}
