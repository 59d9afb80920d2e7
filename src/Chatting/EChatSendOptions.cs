/*
 * Flags for where chat output goes; Default and LogAll both equal LogUnity plus LogInterface, and
 * ToStatus is separate.
 */
using System;

namespace Chatting
{
    [Flags]
    public enum EChatSendOptions : byte
    {
        None = 0,
        LogUnity = 1 << 0,
        LogInterface = 1 << 1,
        Default = LogUnity | LogInterface,
        LogAll = LogUnity | LogInterface,
        ToStatus = 1 << 2
    }
}
