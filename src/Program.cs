/*
 * Runs the dedicated server: it checks the arguments, loads settings, the Lua manager and mods,
 * makes or loads the named world, starts networking, then drives the callbacks frame by frame.
 * Ctrl-C and SIGTERM only queue a quit, so the loop ends at a frame boundary and the shutdown
 * sequence saves before the process exits.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Shared.Options;
using Welremex;
using static ModLoader;

/// <summary>
/// The dedicated server: `Server &lt;world&gt; [seed]` makes or loads the world, listens on LocalHost and runs frames until Ctrl-C or SIGTERM.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: Server <world> [seed]");
            return 1;
        }
        ThreadManager.SetMainThread();
        Action<PosixSignalContext> quit = context =>
        {
            // Cancelling the signal stops the runtime from ending the process at once, so the
            // queued quit reaches the loop and the world is saved.
            context.Cancel = true;
            Application.QueueKill();
        };
        using PosixSignalRegistration sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, quit);
        using PosixSignalRegistration sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, quit);

        Log.Write("Loading settings");
        ServerManager.ServerSettings = JSONHelper.Deserialize<ServerManager.ServerSettingsData>("gamedata/settings/serversettings.json");
        ServerManager.HostingSettings = JSONHelper.Deserialize<HostingSettingsData>("gamedata/settings/hostingsettings.json");
        UnityEngine.Application.targetFrameRate = ServerManager.ServerSettings.Time.ServerTickRate;
        ServerManager.LuaManager = new LuaScripting.LuaManager();
        Log.Write("Loading mods");
        ModLoadingState mods = LoadMods();
        // Without a second argument the seed is null; if the world can't be set up, Main returns 1
        // before any network is opened.
        if (!ServerManager.InitializeNewWorld(new NewWorldOptions { WorldName = args[0], Seed = args.Length > 1 ? args[1] : null }, ServerManager.HostingSettings.NetworkType, mods))
            return 1;
        Callbacks.AfterWorldLoad.Invoke();
        // The network starts only after AfterWorldLoad has run, so no client is served before
        // those callbacks.
        ServerManager.InitializeNetwork(ServerManager.HostingSettings.NetworkType);

        Log.Write("Running; Ctrl-C saves and quits");
        double autoSaveSeconds = ServerManager.ServerSettings.Saving.SecondsBetweenMiscAutoSaving;
        double nextAutoSave = Time.SecondsSinceStartDouble + autoSaveSeconds;
        double nextFrame = 0;
        while (!Application.IsQuitQueued)
        {
            double frameStart = Time.SecondsSinceStartDouble;
            Callbacks.OnUpdateStart.Invoke();
            Callbacks.OnUpdate.Invoke();
            Callbacks.OnUpdateEnd.Invoke();
            Callbacks.OnLateUpdate.Invoke();
            // the pathing jobs run while the main thread waits out the frame
            Callbacks.OnStartReadOnly.Invoke();
            int rate = UnityEngine.Application.targetFrameRate;
            // frames keep to a schedule, so that a rate above 1000 a second holds too; a frame that starts late starts it anew
            nextFrame = System.Math.Max(nextFrame, frameStart) + (rate > 0 ? 1.0 / rate : 0);
            // The cast drops the fraction of a millisecond; an overrun gives a negative value, so
            // there is no sleep.
            int sleepMS = rate > 0 ? (int)((nextFrame - Time.SecondsSinceStartDouble) * 1000.0) : 0;
            if (sleepMS > 0)
                Thread.Sleep(sleepMS);
            Callbacks.OnEndReadOnly.Invoke();
            if (Time.SecondsSinceStartDouble >= nextAutoSave)
            {
                Callbacks.OnAutoSaveWorld.Invoke();
                // The next autosave is timed from the end of this one, so a slow save pushes it
                // back.
                nextAutoSave = Time.SecondsSinceStartDouble + autoSaveSeconds;
            }
            UnityEngine.Time.frameCount++;
        }

        Log.Write("Quitting");
        // On quit the world is saved once more before players are disconnected and the network is
        // closed.
        Callbacks.OnAutoSaveWorld.Invoke();
        ServerManager.DisconnectAll();
        Callbacks.OnQuit.Invoke();
        NetworkWrapper.Close();
        Application.Kill();
        return 0;
    }
}
