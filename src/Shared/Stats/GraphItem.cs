/*
 * GraphItem keeps a rolling list of integer samples, plus a version byte for the newest one.
 * RecordSample either appends or overwrites, depending on that version. AddToLastSample adds into
 * the newest sample, and PadToSampleCount puts zeros in front so the series lines up with a longer
 * one. The serialize and deserialize methods write and read the version, the count and then the
 * samples in the same order. Reads treat a default GraphItem, which has no list, as empty, and
 * writes create the list.
 */
using System.Collections.Generic;
using Welremex;

namespace Shared.Stats
{
    public enum EGraphType
    {
        NPCIdling,
        Produced,
        Consumed,
        ToolUse,
        NPCCount,
        BedCount,
        UnemployedCount,
        Misc,
    }

    // One statistics graph: its last SampleCountMax samples, oldest first; the newest carries a version
    // so a sample recorded twice in one version is overwritten, not appended.
    public struct GraphItem
    {
        public const int SampleCountMax = 60;

        List<int> samples;
        byte lastVersion;

        public GraphItem(int value, byte version)
        {
            samples = new List<int> { value };
            lastVersion = version;
        }

        public int SampleCount => samples == null ? 0 : samples.Count;

        public byte LastVersion => lastVersion;

        public void PadToSampleCount(int sampleCount)
        {
            samples ??= new List<int>();
            // Padding never goes past SampleCountMax. For example, 3 samples padded to 5 become 0,
            // 0, s1, s2, s3.
            sampleCount = Math.Min(sampleCount, SampleCountMax);
            if (samples.Count < sampleCount)
                samples.InsertRange(0, new int[sampleCount - samples.Count]);
        }

        public void RecordSample(int value, byte version)
        {
            samples ??= new List<int>();
            // A matching version overwrites the newest sample. An empty list still appends, even
            // when the version equals the stored one.
            if (samples.Count > 0 && version == lastVersion)
            {
                samples[samples.Count - 1] = value;
                return;
            }
            // Once the list is full, the oldest sample is dropped before the new one is appended.
            if (samples.Count >= SampleCountMax)
                samples.RemoveAt(0);
            samples.Add(value);
            lastVersion = version;
        }

        public void AddToLastSample(int value)
        {
            // With no samples, the value becomes the first sample under the current version.
            if (samples == null || samples.Count == 0)
                RecordSample(value, lastVersion);
            else
                samples[samples.Count - 1] += value;
        }

        public int GetSum()
        {
            int sum = 0;
            for (int i = 0; i < SampleCount; i++)
                sum += samples[i];
            return sum;
        }

        public void Serialize(ByteBuilder b)
        {
            b.Write(lastVersion);
            // A default GraphItem writes a count of 0 and no samples.
            b.WriteVariable(SampleCount);
            for (int i = 0; i < SampleCount; i++)
                b.WriteVariable(samples[i]);
        }

        public void Serialize(EGraphType type, ByteBuilder b)
        {
            // The type comes first, followed by the same layout as the single-argument form.
            b.WriteVariable((int)type);
            Serialize(b);
        }

        public void Deserialize(ByteReader r)
        {
            lastVersion = r.ReadU8();
            int count = r.ReadVariableInt();
            // This replaces any existing samples, and it reads the single-argument layout without
            // a type prefix.
            samples = new List<int>(count);
            for (int i = 0; i < count; i++)
                samples.Add(r.ReadVariableInt());
        }
    }
}
