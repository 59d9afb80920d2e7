/*
 * Draws an on-screen debug panel with IMGUI inside the screen rectangle of this object's
 * RectTransform. An EMenuState value picks which buttons show: the main actions, the texture tools
 * menu, or one of two nested texture tools. The two tools scan files listed in
 * ServerManager.FileTable, run Burst jobs over their pixels, and list normal maps with steep
 * normals or heightmaps whose red channel never reaches 255; a button then rewrites that PNG in
 * place. Below the menu, every OnGUI call draws two timing graphs, memory, entity, chunk, time and
 * network figures, plus player details when players are connected. LateUpdate advances the graphs,
 * which are also exposed statically through the instance set in Awake.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Networking;
using Welremex;
using WelremexDebug;
using Shared;
using Shared.Networking;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Profiling;

namespace DebugState;

public class DebugManager : MonoBehaviour
{
    /// <summary>
    /// Field order matches the A,R,G,B byte layout of an ARGB32 texture, so
    /// GetPixelData&lt;ColorARGB32&gt; reinterprets each 4-byte pixel in place without conversion.
    /// </summary>
    public struct ColorARGB32
    {
        public byte A;
        public byte R;
        public byte G;
        public byte B;
    }

    /// <summary>
    /// None is handled by the switch's default branch, which shows only a "Show Buttons" button.
    /// </summary>
    private enum EMenuState
    {
        None = 0,
        Main = 1,
        Texture = 2,
        HeightmapTool = 3,
        NormalmapNerfTool = 4
    }

    public class NormalmapTool
    {
        /// <summary>
        /// Decodes each pixel from 0..255 bytes to a -1..1 vector, normalizes it, and counts pixels
        /// whose angle to +Z exceeds MaxDegrees. Example with 45 degrees (minDot about 0.707):
        /// (128,128,255) decodes near (0,0,1), dot about 1, not counted; (255,128,128) decodes near
        /// (1,0,0), dot about 0, counted.
        /// </summary>
        [BurstCompile]
        public struct CalculateAngledCount : IJob
        {
            public NativeArray<ColorARGB32> Pixels;

            public NativeArray<int> TooAngledResult;

            public float MaxDegrees;

            public void Execute()
            {
                float3 neutralNormal = new float3(0, 0, 1);
                // Comparing dot products against cos(limit) avoids an acos per pixel; a smaller
                // dot means a larger angle.
                float minDot = math.cos(math.radians(MaxDegrees));
                int tooAngled = 0;
                for (int i = 0; i < Pixels.Length; i++)
                {
                    ColorARGB32 colorARGB = Pixels[i];
                    float3 normalizedRGBTo01 = (new float3(colorARGB.R, colorARGB.G, colorARGB.B) / 255f * 2f) - 1;
                    if (math.dot(math.normalize(normalizedRGBTo01), neutralNormal) < minDot)
                    {
                        tooAngled++;
                    }
                }

                // The count goes into a one-element NativeArray because a job struct is copied on
                // scheduling, so a plain field would not be visible to the caller.
                TooAngledResult[0] = tooAngled;
            }
        }

        /// <summary>
        /// Pulls each over-angled normal toward +Z in 5% lerp steps, keeping alpha unchanged, until
        /// the stored bytes move.
        /// </summary>
        [BurstCompile]
        public struct SoftenAngles : IJob
        {
            public NativeArray<ColorARGB32> Pixels;

            public float MaxDegrees;

            public void Execute()
            {
                float3 tgt = new float3(0, 0, 1);
                float minDot = math.cos(math.radians(MaxDegrees));
                for (int i = 0; i < Pixels.Length; i++)
                {
                    ColorARGB32 colorARGB = Pixels[i];
                    float3 normalizedRGBTo01 = new float3(colorARGB.R, colorARGB.G, colorARGB.B) / 255f;
                    normalizedRGBTo01 = normalizedRGBTo01 * 2f - 1;
                    normalizedRGBTo01 = math.normalize(normalizedRGBTo01);
                    // Each pass lerps 5% of the way toward +Z, renormalizes and re-encodes to
                    // bytes by truncation.
                    while (math.dot(normalizedRGBTo01, tgt) < minDot)
                    {
                        normalizedRGBTo01 = math.normalize(math.lerp(normalizedRGBTo01, tgt, 0.05f));
                        normalizedRGBTo01 = 255 * ((normalizedRGBTo01 + 1) * 0.5f);
                        ColorARGB32 colorARGB2 = new ColorARGB32
                        {
                            A = colorARGB.A,
                            R = (byte)normalizedRGBTo01.x,
                            G = (byte)normalizedRGBTo01.y,
                            B = (byte)normalizedRGBTo01.z
                        };
                        // When the truncated bytes differ, the pixel is stored and i is
                        // decremented before break, so the for loop's i++ returns to the same
                        // pixel and re-tests it from its new stored bytes.
                        if (colorARGB2.R != colorARGB.R || colorARGB2.G != colorARGB.G || colorARGB2.B != colorARGB.B)
                        {
                            Pixels[i] = colorARGB2;
                            i--;
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// One flagged file; done is set after softening so OnGUI hides its row.
        /// </summary>
        public class Result
        {
            public string path;

            public string filename;

            public int count;

            public bool done;
        }

        public List<Result> Results = new List<Result>();

        public float MaxAngleDegrees = 45f;

        /// <summary>
        /// Collects every file whose FileUses include BlockTextureNormal, then reads each one from
        /// disk and runs CalculateAngledCount synchronously. Only files with at least one
        /// over-angled pixel are recorded. Results is not cleared here, so each call appends to it.
        /// </summary>
        public void Initialize()
        {
            List<string> list = new List<string>();
            foreach (FileTable.ContentHash file in ServerManager.FileTable.AllFiles)
            {
                if (file.FileUses.Contains(ECachedFileType.BlockTextureNormal))
                {
                    list.Add(file.Path);
                }
            }

            foreach (string item in list)
            {
                // The 1x1 size is a placeholder; LoadImage replaces the size with the image's own.
                Texture2D texture2D = new Texture2D(1, 1, TextureFormat.ARGB32, true, true);
                byte[] data = File.ReadAllBytes(item);
                ImageConversion.LoadImage(texture2D, data);
                // Pixel data of mip 0 only, the level that is later encoded back to PNG.
                NativeArray<ColorARGB32> pixelData = texture2D.GetPixelData<ColorARGB32>(0);
                NativeArray<int> tooAngledResult = new NativeArray<int>(1, Allocator.TempJob);
                CalculateAngledCount jobData = new CalculateAngledCount
                {
                    TooAngledResult = tooAngledResult,
                    Pixels = pixelData,
                    MaxDegrees = MaxAngleDegrees
                };
                JobHandle inputDeps = default(JobHandle);
                JobHandle job = jobData.Schedule(inputDeps);
                // Completing at once lets the count be read within this same call.
                job.Complete();
                int tooAngled = tooAngledResult[0];
                if (tooAngled > 0)
                {
                    Results.Add(new Result
                    {
                        filename = Path.GetFileName(item),
                        path = item,
                        count = tooAngled
                    });
                }

                // Both native arrays and the texture are released per file, so only one image is
                // held at a time.
                tooAngledResult.Dispose();
                pixelData.Dispose();
                UnityEngine.Object.Destroy(texture2D);
            }

            // Comparing b to a sorts by count descending, putting the most affected textures
            // first.
            Results.Sort((Result a, Result b) => b.count.CompareTo(a.count));
        }

        /// <summary>
        /// Draws one row per result not yet done. "Soften map" reloads the file from disk rather
        /// than reusing scan data, runs SoftenAngles on mip 0, encodes the pixels as PNG with the
        /// texture's format and size, and overwrites the original path.
        /// </summary>
        public void OnGUI()
        {
            if (Results.Count == 0)
            {
                GUILayout.Label("All loaded normalmap textures were 'soft'");
            }
            else
            {
                GUILayout.Label($"Following textures have angles in their texture above {MaxAngleDegrees} degrees compared to neutral");
            }

            foreach (Result r in Results)
            {
                if (r.done)
                {
                    continue;
                }

                GUILayout.BeginHorizontal();
                GUILayout.Label($"{r.filename}: {r.count} pixels");
                if (GUILayout.Button("Soften map"))
                {
                    Texture2D texture2D = new Texture2D(1, 1, TextureFormat.ARGB32, true, true);
                    byte[] data = File.ReadAllBytes(r.path);
                    ImageConversion.LoadImage(texture2D, data);
                    NativeArray<ColorARGB32> pixelData = texture2D.GetPixelData<ColorARGB32>(0);
                    SoftenAngles jobData = new SoftenAngles
                    {
                        MaxDegrees = MaxAngleDegrees,
                        Pixels = pixelData
                    };
                    JobHandle inputDeps = default(JobHandle);
                    JobHandle job = jobData.Schedule(inputDeps);
                    job.Complete();
                    // A rowBytes of 0 lets Unity derive the row stride from width and format.
                    NativeArray<byte> array = ImageConversion.EncodeNativeArrayToPNG(pixelData, texture2D.graphicsFormat, (uint)texture2D.width, (uint)texture2D.height, 0u);
                    File.WriteAllBytes(r.path, array.ToArray());
                    pixelData.Dispose();
                    array.Dispose();
                    UnityEngine.Object.Destroy(texture2D);
                    r.done = true;
                }

                GUILayout.EndHorizontal();
            }
        }
    }

    /// <summary>
    /// Finds heightmaps (files used as BlockTextureSpecial1, height in the red channel) whose
    /// highest value is below 255, and can shift the whole map up so its peak becomes 255.
    /// </summary>
    public class HeightmapTool
    {
        /// <summary>
        /// Pixels must hold at least one element, since Pixels[0] seeds both bounds. Example: reds
        /// {40, 90, 200} give MinMaxResult {40, 200}.
        /// </summary>
        [BurstCompile]
        public struct GetMinMaxHeightmap : IJob
        {
            public NativeArray<ColorARGB32> Pixels;

            public NativeArray<int> MinMaxResult;

            public void Execute()
            {
                int min = Pixels[0].R;
                int max = Pixels[0].R;
                for (int i = 1; i < Pixels.Length; i++)
                {
                    min = math.min(min, Pixels[i].R);
                    max = math.max(max, Pixels[i].R);
                }

                MinMaxResult[0] = min;
                MinMaxResult[1] = max;
            }
        }

        /// <summary>
        /// Adds ShiftAmount to every pixel's red byte, leaving A, G and B unchanged. With
        /// ShiftAmount = 255 - max, every sum stays at most 255, so the byte addition never wraps.
        /// </summary>
        [BurstCompile]
        public struct ShiftMaxHeightmap : IJob
        {
            public NativeArray<ColorARGB32> Pixels;

            public NativeArray<int> ShiftAmount;

            public void Execute()
            {
                // The amount comes from 255 - max with max below 255, so it lies in 1..255 and
                // fits a byte.
                byte b = (byte)ShiftAmount[0];
                for (int i = 0; i < Pixels.Length; i++)
                {
                    // struct2 is a copy of the element, so it must be written back for the change
                    // to land in the array.
                    ColorARGB32 struct2 = Pixels[i];
                    struct2.R += b;
                    Pixels[i] = struct2;
                }
            }
        }

        public class Result
        {
            public string path;

            public string filename;

            public int minHeight;

            public int maxHeight;

            public bool done;
        }

        public List<Result> Results = new List<Result>();

        /// <summary>
        /// Same scan as the normal map tool, but for BlockTextureSpecial1 files. It stores min and
        /// max red for display and keeps files in scan order, without sorting.
        /// </summary>
        public void Initialize()
        {
            List<string> list = new List<string>();
            foreach (FileTable.ContentHash file in ServerManager.FileTable.AllFiles)
            {
                if (file.FileUses.Contains(ECachedFileType.BlockTextureSpecial1))
                {
                    list.Add(file.Path);
                }
            }

            foreach (string item in list)
            {
                Texture2D texture2D = new Texture2D(1, 1, TextureFormat.ARGB32, true, true);
                byte[] data = File.ReadAllBytes(item);
                ImageConversion.LoadImage(texture2D, data);
                NativeArray<ColorARGB32> pixelData = texture2D.GetPixelData<ColorARGB32>(0);
                NativeArray<int> minMaxResult = new NativeArray<int>(2, Allocator.TempJob);
                GetMinMaxHeightmap jobData = new GetMinMaxHeightmap
                {
                    MinMaxResult = minMaxResult,
                    Pixels = pixelData
                };
                JobHandle inputDeps = default(JobHandle);
                JobHandle job = jobData.Schedule(inputDeps);
                job.Complete();
                int minHeight = minMaxResult[0];
                int maxHeight = minMaxResult[1];
                // A texture already reaching 255 needs no shift and is left out.
                if (maxHeight < 255)
                {
                    Results.Add(new Result
                    {
                        filename = Path.GetFileName(item),
                        path = item,
                        maxHeight = maxHeight,
                        minHeight = minHeight
                    });
                }

                minMaxResult.Dispose();
                pixelData.Dispose();
                UnityEngine.Object.Destroy(texture2D);
            }
        }

        /// <summary>
        /// Unlike the normal map tool, no header is shown when results exist.
        /// </summary>
        public void OnGUI()
        {
            if (Results.Count == 0)
            {
                GUILayout.Label("All loaded heightmap textures contained a maxed out pixel");
            }

            foreach (Result r in Results)
            {
                if (r.done)
                {
                    continue;
                }

                GUILayout.BeginHorizontal();
                GUILayout.Label($"{r.filename}: {r.minHeight} to {r.maxHeight}");
                if (GUILayout.Button("Shift to max"))
                {
                    Texture2D texture2D = new Texture2D(1, 1, TextureFormat.ARGB32, true, true);
                    byte[] data = File.ReadAllBytes(r.path);
                    ImageConversion.LoadImage(texture2D, data);
                    NativeArray<ColorARGB32> pixelData = texture2D.GetPixelData<ColorARGB32>(0);
                    NativeArray<int> shiftAmount = new NativeArray<int>(1, Allocator.TempJob);
                    // Uses the max recorded at scan time. Example: max 200 gives shift 55, so red
                    // 40 becomes 95 and 200 becomes 255.
                    shiftAmount[0] = 255 - r.maxHeight;
                    ShiftMaxHeightmap jobData = new ShiftMaxHeightmap
                    {
                        ShiftAmount = shiftAmount,
                        Pixels = pixelData
                    };
                    JobHandle inputDeps = default(JobHandle);
                    JobHandle job = jobData.Schedule(inputDeps);
                    job.Complete();
                    NativeArray<byte> array = ImageConversion.EncodeNativeArrayToPNG(pixelData, texture2D.graphicsFormat, (uint)texture2D.width, (uint)texture2D.height, 0u);
                    File.WriteAllBytes(r.path, array.ToArray());
                    shiftAmount.Dispose();
                    pixelData.Dispose();
                    array.Dispose();
                    UnityEngine.Object.Destroy(texture2D);
                    r.done = true;
                }

                GUILayout.EndHorizontal();
            }
        }
    }

    private Vector2 scroll;

    /// <summary>
    /// Reused buffer for GetWorldCorners, which fills four corners in the order bottom-left,
    /// top-left, top-right, bottom-right.
    /// </summary>
    private Vector3[] corners;

    private Graph AsyncWaitingGraph;

    private Graph MainScriptTimeGraph;

    /// <summary>
    /// Returns null when no instance exists. Unity's overloaded != also treats a destroyed instance
    /// as null, so callers get null after OnDestroy.
    /// </summary>
    public static Graph StaticAsyncWaitingGraph
    {
        get
        {
            if (!(internalInstance != null))
            {
                return null;
            }

            return internalInstance.AsyncWaitingGraph;
        }
    }

    public static Graph StaticMainScriptTimeGraph
    {
        get
        {
            if (!(internalInstance != null))
            {
                return null;
            }

            return internalInstance.MainScriptTimeGraph;
        }
    }

    /// <summary>
    /// Set in Awake, so the most recently awakened DebugManager wins.
    /// </summary>
    private static DebugManager internalInstance;

    private HeightmapTool heightmapTool;

    private NormalmapTool normalmapNerfTool;

    private EMenuState menuState;

    private void Awake()
    {
        DebugManager.internalInstance = this;
        AsyncWaitingGraph = new Graph(275, 70);
        MainScriptTimeGraph = new Graph(275, 70);
    }

    private void OnEnable()
    {
        // corners must be allocated here before OnGUI passes it to GetWorldCorners.
        scroll = Vector2.zero;
        corners = new Vector3[4];
    }

    private void LateUpdate()
    {
        AsyncWaitingGraph.Update(0.1);
        MainScriptTimeGraph.Update(0.1);
    }

    /// <summary>
    /// Unity textures are not freed by garbage collection, so the graph textures are destroyed
    /// explicitly.
    /// </summary>
    private void OnDestroy()
    {
        UnityEngine.Object.Destroy(AsyncWaitingGraph.Texture);
        UnityEngine.Object.Destroy(MainScriptTimeGraph.Texture);
    }

    private void OnGUI()
    {
        UnityWrapper instance = UnityWrapper.Instance;
        base.GetComponent<RectTransform>().GetWorldCorners(corners);
        // x is the top-left corner's x; y flips the top-left corner's bottom-up y into GUI's
        // top-down coordinates. Width is bottom-right x minus bottom-left x, and height is
        // top-right y minus bottom-left y.
        GUILayout.BeginArea(new Rect(corners[1].x, Screen.height - corners[1].y, corners[3].x - corners[0].x, corners[2].y - corners[0].y));
        scroll = GUILayout.BeginScrollView(scroll);
        switch (menuState)
        {
            case EMenuState.NormalmapNerfTool:
                if (GUILayout.Button("Close normalmapNerf Tool"))
                {
                    normalmapNerfTool = null;
                    menuState = EMenuState.Texture;
                }

                // The close button above can null the tool within this same call, so the
                // null-conditional call skips drawing in that case.
                normalmapNerfTool?.OnGUI();
                break;
            case EMenuState.HeightmapTool:
                if (GUILayout.Button("Close Heightmap Tool"))
                {
                    heightmapTool = null;
                    menuState = EMenuState.Texture;
                }

                heightmapTool?.OnGUI();
                break;
            case EMenuState.Texture:
                if (GUILayout.Button("Heightmap Tool"))
                {
                    menuState = EMenuState.HeightmapTool;
                    // A new tool is built on every open, so files are rescanned each time, and the
                    // whole scan runs inside this GUI call.
                    heightmapTool = new HeightmapTool();
                    heightmapTool.Initialize();
                }

                if (GUILayout.Button("Normalmap Nerf tool"))
                {
                    menuState = EMenuState.NormalmapNerfTool;
                    normalmapNerfTool = new NormalmapTool();
                    normalmapNerfTool.Initialize();
                }

                if (GUILayout.Button("Close Texture Tools"))
                {
                    menuState = EMenuState.Main;
                }

                break;
            case EMenuState.Main:
                if (GUILayout.Button("Open spreadsheet printer"))
                {
                    // Passing true includes inactive objects, so the disabled panel can be found
                    // and switched on.
                    UnityEngine.Object.FindObjectOfType<PrintSpreadsheetOnGUI>(true).gameObject.SetActive(true);
                }

                if (GUILayout.Button("Open graphID size view"))
                {
                    UnityEngine.Object.FindObjectOfType<PrintGraphIDDataOnGUI>(true).gameObject.SetActive(true);
                }

                if (GUILayout.Button("Open Texture Tools"))
                {
                    menuState = EMenuState.Texture;
                }

                if (GUILayout.Button("GC.Collect()"))
                {
                    instance.FullGCCollect();
                }

                if (GUILayout.Button("Dump Memory"))
                {
                    instance.DumpHeapMemory();
                }

                if (GUILayout.Button("Generate Callback Docs"))
                {
                    instance.GenCallbackDocs();
                }

                if (GUILayout.Button("Check Locales"))
                {
                    instance.CheckLocale();
                }

                if (GUILayout.Button("Check Reachability"))
                {
                    instance.CheckDataReachability();
                }

                if (GUILayout.Button("Hide Buttons"))
                {
                    menuState = EMenuState.None;
                }

                break;
            default:
                if (GUILayout.Button("Show Buttons"))
                {
                    menuState = EMenuState.Main;
                }

                break;
        }

        GUILayout.Label("Mainthread time");
        GUILayout.Box(MainScriptTimeGraph.Texture);
        GUILayout.Label("Async processing time");
        GUILayout.Box(AsyncWaitingGraph.Texture);
        GUILayout.Label($"GC mem (used, total): ({ToMB(Profiler.GetMonoUsedSizeLong())}, {ToMB(Profiler.GetMonoHeapSizeLong())})");
        GUILayout.Label($"Unity mem (alloc, res): ({ToMB(Profiler.GetTotalAllocatedMemoryLong())}, {ToMB(Profiler.GetTotalReservedMemoryLong())})");
        GUILayout.Label($"PreviousFrameTimeSecs: {(float)Welremex.Time.SecondsLastFrame}");
        GUILayout.Label($"Players, NPCs, Monsters: {Players.ConnectedPlayers.Count}, {NPC.NPCTracker.Count}, {Monsters.MonsterTracker.Count}");
        GUILayout.Label($"Chunks (now, prio-q, q): {ChunkUpdating.ChunkCount}, {ServerManager.ChunkQueue.CalculatePriorityQueueSize()}, {ServerManager.ChunkQueue.CalculateMiscQueueSize()}");
        GUILayout.Label("Time (date): " + TimeCycle.FullDate);
        GUILayout.Label($"Sim-seconds, sim-speed): ({ServerTime.SecondsSinceStart}, {ServerTime.ReachedSimSpeed})");
        GUILayout.Label($"Bytes-in inc overhead/lz4: {NetworkStatistics.BytesReceived}");
        GUILayout.Label($"Bytes-out inc overhead/lz4: {NetworkStatistics.BytesSent} in {NetworkStatistics.PacketsSent}");
        GUILayout.Label($"Bytes-out raw: {NetworkStatistics.PreparedPacketSize} in {NetworkStatistics.PreparedPacketCount}");
        // Per-player details are only drawn when someone is connected.
        if (Players.ConnectedPlayers.Count > 0)
        {
            OnGUIPlayers();
        }

        GUILayout.EndScrollView();
        GUILayout.EndArea();
    }

    /// <summary>
    /// On the Steam transport, shows real-time stats for each authenticated connection that has no
    /// TCP connection and whose status can be read. It then lists every connected player's name and
    /// position, whatever the transport.
    /// </summary>
    private void OnGUIPlayers()
    {
        if (NetworkWrapper.Network is NetworkSteam networkSteam)
        {
            foreach (NetworkSteam.PlayerConnectionState connectionState in networkSteam.ConnectionStates)
            {
                if (connectionState.state == NetworkSteam.EConnectingState.Authenticated && !connectionState.HasTCPConnection &&
                    connectionState.SteamConnection.TryGetConnectionRealTimeStatus(out var status))
                {
                    OnGUISteamNetStatus(connectionState.SteamID, status);
                }
            }
        }

        List<Players.Player> connectedPlayers = Players.ConnectedPlayers;
        for (int i = 0; i < connectedPlayers.Count; i++)
        {
            Players.Player player = connectedPlayers[i];
            GUILayout.Label($"Player {player.Name} at {player.PositionVoxelStanding}");
        }
    }

    /// <summary>
    /// Draws nothing if the Steam ID does not map to a known player. Byte counts are divided by
    /// 1024 into whole KiB; the cast binds before the division, so 5000.7 bytes/s becomes 5000 and
    /// then 4 KiB/s. Queue time is converted from microseconds to fractional milliseconds.
    /// </summary>
    private void OnGUISteamNetStatus(Steamworks.CSteamID steamID, Steamworks.SteamNetConnectionRealTimeStatus_t status)
    {
        if (Players.TryGetPlayer(steamID, out Players.Player foundPlayer))
        {
            GUILayout.Label($"Player {foundPlayer.Name}, Connection ping (ms): ({status.m_nPing})");
            GUILayout.Label($"Quality (local, remote): ({status.m_flConnectionQualityLocal}, {status.m_flConnectionQualityRemote})");
            GUILayout.Label($"Rates KiB/s (receive, send-curr, send-max): ({(int)status.m_flInBytesPerSec / 1024}, {(int)status.m_flOutBytesPerSec / 1024}, {status.m_nSendRateBytesPerSecond / 1024})");
            GUILayout.Label($"Buffer (pending KiB, delay ms): ({status.m_cbPendingReliable / 1024}, {status.m_usecQueueTime.m_SteamNetworkingMicroseconds / 1000d})");
            GUILayout.Label($"InTransit (KiB): ({status.m_cbSentUnackedReliable / 1024})");
        }
    }

    /// <summary>
    /// IP identities print their IPv4 address as eight hex digits, Steam IDs print as the 64-bit
    /// decimal number, and any other type prints "unknown".
    /// </summary>
    private static string GetIdentityString(Steamworks.SteamNetworkingIdentity id)
    {
        return id.m_eType switch
        {
            Steamworks.ESteamNetworkingIdentityType.k_ESteamNetworkingIdentityType_IPAddress => id.GetIPAddr().GetIPv4().ToString("X8"),
            Steamworks.ESteamNetworkingIdentityType.k_ESteamNetworkingIdentityType_SteamID => id.GetSteamID64().ToString(),
            _ => "unknown",
        };
    }

    /// <summary>
    /// 1048576 is 1024*1024; integer division truncates, so 3,000,000 bytes shows as 2.
    /// </summary>
    private static long ToMB(long bytes)
    {
        return bytes / 1048576;
    }
}
