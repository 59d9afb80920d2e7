/*
 * Plain fields, each carrying a DefaultValue attribute, with no logic or checks of their own.
 */
using System.ComponentModel;
using Shared.Options;

/// <summary>
/// Hosting settings (gamedata/settings/), read into ServerManager.HostingSettings.
/// </summary>
public class HostingSettingsData
{
    [DefaultValue(27016)]
    public int Port;
    [DefaultValue(60.0)]
    public double NetworkTimeoutSeconds;
    [DefaultValue(5.0)]
    public double ResetTimeoutAtFrameTime;
    [DefaultValue(EServerNetworkType.LocalHost)]
    public EServerNetworkType NetworkType;
}
