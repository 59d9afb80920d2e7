using System;

namespace Chatting
{
    // Marks an IChatCommand class that CommandManager creates and registers.
    [AttributeUsage(AttributeTargets.Class)]
    public class ChatCommandAutoLoaderAttribute : Attribute
    {
    }
}
