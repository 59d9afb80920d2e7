using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using BlockEntities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Welremex;
using Welremex.Helpers;
using Shared;
using Shared.Networking;
using Shared.Packets;
using static ModLoader;
using static Players;
using static Shared.Packets.AudioMapping;
using Math = System.Math;
using Vector3 = UnityEngine.Vector3;

/// <summary>
/// Synced to all clients. Used to play audio.
/// </summary>
[ModManager]
public static class AudioManager
{
    //Patching
    static AsyncPatchLoader<AudioPatch> AudioPatches = new AsyncPatchLoader<AudioPatch>();
    static AsyncPatchLoader<AudioAmbientPatch> AudioAmbientPatches = new AsyncPatchLoader<AudioAmbientPatch>();

    [ModCallback(EModCallbackType.OnAssemblyLoaded, "audio.registerjsonfilehandlers")]
    static void RegisterJSONFileHandlers(string file)
    {
        ModLoader.RegisterJSONFileHandler("addOrReplaceAudio", (string path, int index, JObject node) => { QueueAudioPatchFile(path, index); });
        ModLoader.RegisterJSONFileHandler("addOrReplaceAudioAmbient", (string path, int index, JObject node) => { QueueAudioBiomePatchFile(path, index); });
    }

    [ModCallback(EModCallbackType.AfterSelectedWorld, "welremex.server.loadaudiofiles", -100f)]
    static void LoadAudioFiles()
    {
        var packet = new Shared.Packets.AudioMapping()
        {
            Entries = new Dictionary<string, ClipCollection>(),
            AmbientEntries = new List<AmbientEntry>()
        };

        //Collect all entries into the packet
        AudioPatches.Consume(patch =>
        {
            string basePath = Path.GetDirectoryName(patch.PathOriginFile);
            //Get clips
            for (int n = 0; n < patch.fileList.Count; n++)
            {
                var clip = patch.fileList[n];
                // Clip paths in a patch file are relative to that file's folder, so they are
                // resolved against its directory before registration.
                clip.path = IOHelper.SimplifyRelativeDirectory(clip.path, basePath);
                patch.fileList[n] = clip;
            }
            // A later patch with the same collection name replaces the earlier one whole, files
            // and range included.
            packet.Entries[patch.clipCollectionName] = new ClipCollection() { Files = patch.fileList, Range = patch.range };
        });

        //Dispose
        AudioPatches = null;

        //Register clip files once and replace clip paths with IDs
        System.Collections.Generic.Dictionary<string, ClipCollection>.Enumerator enumerator = packet.Entries.GetEnumerator();
        // Each collection gets the next index in dictionary enumeration order, so a name's numeric
        // index can change when the set of loaded collections changes.
        while (enumerator.MoveNext())
        {
            System.Collections.Generic.KeyValuePair<string, ClipCollection> keyValue = enumerator.Current;
            ClipCollection collection = keyValue.Value;
            for (int i = 0; i < collection.Files.Count; i++)
            {
                var clip = collection.Files[i];
                // Every clip path is registered with the file table here, and the clip keeps the
                // returned numeric ID for clients to use.
                clip.fileID = ServerManager.FileTable.StartLoading(clip.path, clip.fileType).value;
                collection.Files[i] = clip;
            }

            // Indices start at 1 and only grow, so a default AudioClipIndex of 0 never maps to a
            // collection.
            AudioClipIndex index = new AudioClipIndex(NextAudioIndex++);
            AudioLookupTable[keyValue.Key] = index;
            AudioClips[index] = collection;
        }

        // The name-to-index map is copied into the packet only after every collection has been
        // numbered, so clients learn the same numbers the server uses.
        packet.AudioNameMapping = AudioLookupTable.ToDictionary(key => key.Key, val => val.Value.Index);

        //Collect ambient entries
        AudioAmbientPatches.Consume(patch =>
        {
            packet.AmbientEntries.Add(patch.entry);
        });

        //Dispose
        AudioAmbientPatches = null;

        //Serialize packet
        using (var pbuilder = ByteBuilder.Get())
        {
            pbuilder.Write(ClientMessageType.AudioCollections);
            using (var tempbuilder = ByteBuilder.Get())
            {
                // The packet is serialized into a separate buffer so that only the JSON body is
                // compressed, while the message type before it stays plain.
                JSONHelper.SerializeToMemory(tempbuilder, packet);
                pbuilder.WriteCompressed(tempbuilder);
            }
            // The finished bytes are kept and sent unchanged to every player in SendTable, so the
            // table is built only once per loaded world.
            AudioFilesPackage = pbuilder.ToArray();
        }
    }

    public static ClipCollection GetAudioClipCollection(AudioClipIndex index)
    {
        // An index never registered, including 0, makes the dictionary throw KeyNotFoundException.
        return AudioClips[index];
    }

    /// <summary>
    /// Queues a patch for application to the audio files list.
    /// </summary>
    public static void QueueAudioPatch(AudioPatch patch) => AudioPatches.AddPatch(patch);

    /// <summary>
    /// Queues many patches for application to the audio files list.
    /// </summary>
    public static void QueueAudioPatch(IEnumerable<AudioPatch> patches) => AudioPatches.AddPatch(patches);

    /// <summary>
    /// Queues one or how ever many files for a patch for application to the audio files list.
    /// </summary>
    public static void QueueAudioPatchFile(string fileRoot, int index) => AudioPatches.AddPatchAsync(() =>
    {
        List<AudioPatch> patchesFile = JSONHelper.Deserialize<List<AudioPatch>>(fileRoot);
        foreach (var patch in patchesFile)
        {
            patch.PathOriginFile = fileRoot;
            // Each patch records its source file and load index so that it can be resolved against
            // its own folder and ordered.
            patch.Index = index;
        }
        return patchesFile;
    });

    /// <summary>
    /// Queues a patch for application to the audio ambients list.
    /// </summary>
    public static void QueueAudioBiomePatch(AudioAmbientPatch patch) => AudioAmbientPatches.AddPatch(patch);

    /// <summary>
    /// Queues many patches for application to the audio ambients list.
    /// </summary>
    public static void QueueAudioBiomePatch(IEnumerable<AudioAmbientPatch> patches) => AudioAmbientPatches.AddPatch(patches);

    /// <summary>
    /// Queues one or how ever many files for a patch for application to the audio ambients list.
    /// </summary>
    public static void QueueAudioBiomePatchFile(string fileRoot, int index) => AudioAmbientPatches.AddPatchAsync(() =>
    {
        return JSONHelper.Deserialize<List<AmbientEntry>>(fileRoot).Select(entry => new AudioAmbientPatch(entry, index, fileRoot));
    });

    static uint NextAudioIndex = 1;// 0 = never init index
    static Dictionary<string, AudioClipIndex> AudioLookupTable = new Dictionary<string, AudioClipIndex>();// Name to ID
    static Dictionary<AudioClipIndex, ClipCollection> AudioClips = new Dictionary<AudioClipIndex, ClipCollection>();// Registry of all clips

    static byte[] AudioFilesPackage = null;

    public static void SendTable(Player player)
    {
        // This sends null if called before LoadAudioFiles has run.
        NetworkWrapper.Send(AudioFilesPackage, player);
    }
    #region API
    /// <summary>
    /// Plays a clip near the given position.
    /// </summary>
    /// <returns> An id to use later to stop the clip.</returns>
    public static AudioClipPlayingID Play(Vector3 position, AudioClipIndex clip)
    {
        // The collection's range decides which players receive the packet, and play padding is
        // added to it when sending.
        float range = GetAudioClipCollection(clip).Range;
        var newID = AudioClipPlayingID.GenerateNew();
        SendPlayPacket(position, clip, newID, range);
        return newID;
    }

    /// <summary>
    /// Plays a clip near the given position with an ID set.
    /// </summary>
    public static void Play(Vector3 position, AudioClipIndex clip, AudioClipPlayingID id)
    {
        float range = GetAudioClipCollection(clip).Range;
        SendPlayPacket(position, clip, id, range);
    }

    /// <summary>
    /// Plays a clip near the given position for everyone but the player.
    /// </summary>
    /// <returns> An id to use later to stop the clip.</returns>
    public static AudioClipPlayingID PlayExceptTo(Vector3 position, AudioClipIndex clip, Player source)
    {
        float range = GetAudioClipCollection(clip).Range;
        var newID = AudioClipPlayingID.GenerateNew();
        SendPlayPacketExceptTo(position, clip, newID, range, source);
        return newID;
    }

    /// <summary>
    /// Plays a clip near the given position.
    /// </summary>
    public static AudioClipPlayingID Play(Player player, Vector3 position, AudioClipIndex clip)
    {
        // This goes to one player with no range check, so the clip's range is never looked up
        // here.
        var newID = AudioClipPlayingID.GenerateNew();
        SendPlayPacket(player, position, clip, newID);
        return newID;
    }

    /// <summary>
    /// Plays a clip in a loop, near the given position.
    /// </summary>
    /// <returns> An id to use later to stop the clip.</returns>
    public static AudioClipPlayingID PlayLoop(Vector3 position, AudioClipIndex clip, int msTimeStart, int msLength)
    {
        float range = GetAudioClipCollection(clip).Range;
        var newID = AudioClipPlayingID.GenerateNew();
        SendPlayLoopPacket(position, clip, newID, range, msTimeStart, msLength);
        return newID;
    }

    /// <summary>
    /// Plays a clip in a loop with a specific id, near the given position.
    /// </summary>
    public static void PlayLoop(Vector3 position, AudioClipIndex clip, AudioClipPlayingID id, int msTimeStart, int msLength)
    {
        float range = GetAudioClipCollection(clip).Range;
        SendPlayLoopPacket(position, clip, id, range, msTimeStart, msLength);
    }

    /// <summary>
    /// Stops a playing clip by its id.
    /// </summary>
    public static void Stop(Vector3 position, AudioClipIndex clip, AudioClipPlayingID id)
    {
        // The stop uses a wider padding than play, so everyone who could have got the play message
        // also gets the stop.
        SendStopPacket(position, id, GetAudioClipCollection(clip).Range);
    }
    #endregion

    #region Internal server logic

    /// <summary>
    /// Safety range to ensure the clip has time to play before it is stopped. Merely an optimization to not send too many messages. 
    /// (When starting to play a clip beyond range, it will not end up in range until a later time)
    /// </summary>
    public const float RANGE_PADDING_PLAY = 10;

    /// <summary>
    /// Safety range to ensure the stop signal is sent after the last play signal to everyone who might have heard it. 
    /// </summary>
    public const float RANGE_PADDING_STOP = RANGE_PADDING_PLAY + 10;

    public struct AudioClipPlayingID
    {
        // Generates a new ID each invocation
        // When an ID wraps around, the game has probably been running for a very long time and the sound has probably finished since long before
        public static AudioClipPlayingID GenerateNew() => new AudioClipPlayingID() { ID = NextAudioClipPlayingID++ }; // 0 never used
        /// <summary>
        /// The counter is static and unsynchronized, and it wraps at uint.MaxValue back to 0, the
        /// invalid value.
        /// </summary>
        public static UInt32 NextAudioClipPlayingID = 1;// start at 1 to keep 0 as never used

        public UInt32 ID;
        public bool IsValid => ID != 0;

        public AudioClipPlayingID(uint iD)
        {
            ID = iD;
        }
    }

    public struct AudioClipIndex : IEquatable<AudioClipIndex>
    {
        public uint Index;

        public AudioClipIndex(uint index)
        {
            Index = index;
        }

        public bool IsValid => Index != 0;

        public override bool Equals(object obj)
        {
            return obj is AudioClipIndex index && Equals(index);
        }

        public bool Equals(AudioClipIndex other)
        {
            return Index == other.Index;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Index);
        }

        public override string ToString() => Index.ToString();

        public static bool operator ==(AudioClipIndex left, AudioClipIndex right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(AudioClipIndex left, AudioClipIndex right)
        {
            return !(left == right);
        }

        /// <summary>
        /// Lets plain uint values such as a stored index be passed wherever an AudioClipIndex is
        /// expected.
        /// </summary>
        public static implicit operator AudioClipIndex(UInt32 id) => new AudioClipIndex(id);

    }
    

    public static void SendPlayPacket(Player player, Vector3 position, AudioClipIndex clip, AudioClipPlayingID id)
    {
        // Players whose connection isn't ready are skipped, because the audio table may not have
        // reached them yet.
        if (!player.IsConnectionReady) return;

        using (ByteBuilder bytes = ByteBuilder.Get())
        {
            bytes.Write(ClientMessageType.PlayAudioClip);
            bytes.Write(position);
            bytes.WriteVariable(clip.Index);
            bytes.WriteVariable(id.ID);

            NetworkWrapper.Send(bytes, player);
        }
    }

    public static void SendPlayLoopPacket(Player player, Vector3 position, AudioClipIndex clip, AudioClipPlayingID id, int msStart, int msLength)
    {
        if (!player.IsConnectionReady) return;

        using (ByteBuilder bytes = ByteBuilder.Get())
        {
            bytes.Write(ClientMessageType.PlayLoopingAudioClip);
            bytes.Write(position);
            bytes.WriteVariable(clip.Index);
            bytes.WriteVariable(id.ID);
            bytes.WriteVariable(msStart);
            bytes.WriteVariable(msLength);

            NetworkWrapper.Send(bytes, player);
        }
    }

    public static void SendPlayPacket(Vector3 position, AudioClipIndex clip, AudioClipPlayingID id, float range)
    {
        using (ByteBuilder bytes = ByteBuilder.Get())
        {
            bytes.Write(ClientMessageType.PlayAudioClip);
            bytes.Write(position);
            bytes.WriteVariable(clip.Index);
            bytes.WriteVariable(id.ID);

            // The float range plus padding is truncated to int, so 24.7 + 10 gives a send radius
            // of 34.
            Players.SendToNearby(new Vector3Int(position), bytes, (int)(range + RANGE_PADDING_PLAY));
        }
    }

    public static void SendPlayLoopPacket(Vector3 position, AudioClipIndex clip, AudioClipPlayingID id, float range, int msStart, int msLength)
    {
        using (ByteBuilder bytes = ByteBuilder.Get())
        {
            bytes.Write(ClientMessageType.PlayLoopingAudioClip);
            bytes.Write(position);
            bytes.WriteVariable(clip.Index);
            bytes.WriteVariable(id.ID);
            bytes.WriteVariable(msStart);
            bytes.WriteVariable(msLength);

            Players.SendToNearby(new Vector3Int(position), bytes, (int)(range + RANGE_PADDING_PLAY));
        }
    }

    public static void SendPlayPacketExceptTo(Vector3 position, AudioClipIndex clip, AudioClipPlayingID id, float range, Player source)
    {
        using (ByteBuilder bytes = ByteBuilder.Get())
        {
            bytes.Write(ClientMessageType.PlayAudioClip);
            bytes.Write(position);
            bytes.WriteVariable(clip.Index);
            bytes.WriteVariable(id.ID);

            Players.SendToNearbyBut(new Vector3Int(position), bytes, source, (int)(range + RANGE_PADDING_PLAY));
        }
    }

    public static void SendStopPacket(Vector3 position, AudioClipPlayingID id, float range)
    {
        using (ByteBuilder bytes = ByteBuilder.Get())
        {
            bytes.Write(ClientMessageType.StopAudioClip);
            // A stop carries only the playing ID, so the client finds the clip by ID, not by
            // position or index.
            bytes.WriteVariable(id.ID);

            Players.SendToNearby(new Vector3Int(position), bytes, (int)(range + RANGE_PADDING_STOP));
        }
    }

    #region compat
    public static void SendAudio(Vector3 position, string type)
    {
        if (TryGetIndex(type, out var index))
        {
            Play(position, index);
        }
        else Log.WriteWarning("Missing audio type " + type);
    }

    public static void SendAudio(Vector3 position, AudioClipIndex type)
    {
        Play(position, type);
    }

    public static void SendAudio(Player goal, string type)
    {
        if (TryGetIndex(type, out var index))
        {
            // Vector3.zero is sent as the position for audio aimed at a single player.
            Play(goal, Vector3.zero, index);
        }
        else Log.WriteWarning("Missing audio type " + type);
    }

    public static void SendAudio(Player goal, AudioClipIndex type)
    {
        Play(goal, Vector3.zero, type);
    }

    public static void SendAudioToNearbyExcept(Vector3 position, string type, Player player)
    {
        if(TryGetIndex(type, out var index))
        {
            PlayExceptTo(position, index, player);
        }
        else Log.WriteWarning("Missing audio type " + type);
    }

    public static void SendAudioToNearbyExcept(Vector3 position, AudioClipIndex type, Player player)
    {
        PlayExceptTo(position, type, player);
    }

    public static bool TryGetIndex(string audioType, out AudioClipIndex idx)
    {
        // Null and empty names fail early and return the default index, 0, which is invalid.
        if (string.IsNullOrEmpty(audioType))
        {
            idx = default;
            return false;
        }

        return AudioLookupTable.TryGetValue(audioType, out idx);
    }

    #endregion
    #endregion

    #region Patching
    public class AudioPatch : IPatch
    {
        public AudioPatch()
        { }
        public AudioPatch(string collectionName, List<FileEntry> files, int index, string pathRoot, float range)
        {
            this.clipCollectionName = collectionName;
            this.fileList = files;
            this.Index = index;
            this.PathOriginFile = pathRoot;
            this.range = range;
        }

        public string clipCollectionName;
        public List<FileEntry> fileList;
        /// <summary>
        /// A patch file with no range gets 24 units.
        /// </summary>
        [DefaultValue(24f)]
        public float range;

        [JsonIgnore]
        public string PathOriginFile;

        [JsonIgnore]
        public int Index { get; set; }
    }

    public class AudioAmbientPatch : IPatch
    {
        public AudioAmbientPatch()
        { }
        public AudioAmbientPatch(AmbientEntry entry, int index, string pathRoot)
        {
            this.entry = entry;
            this.Index = index;
            this.PathOriginFile = pathRoot;
        }

        public AmbientEntry entry;
        public string PathOriginFile;

        public int Index { get; set; }
    }

    #endregion
}
