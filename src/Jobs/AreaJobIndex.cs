using System;

namespace Jobs
{
    // Id of a registered area job; 0 means not yet assigned.
    public struct AreaJobIndex
    {
        public int Value;

        public AreaJobIndex(int value)
        {
            Value = value;
        }

        public bool IsDefault { get { return Value == 0; } }
    }

    // Stable index of an area job definition, kept in the world database.
    public struct AreaJobDefinitionIndex
    {
        public int Value;

        public AreaJobDefinitionIndex(int value)
        {
            Value = value;
        }
    }

    // An area job that holds resources to release when it is removed or the server quits.
    public interface IAreaJob3 : IAreaJob, IDisposable
    {
    }

    // What an area counts as, and (as flags) which kinds it lets overlap it.
    [Flags]
    public enum EAreaOverlapType : byte
    {
        None = 0,
        Job = 1,
        Construction = 2
    }

    public static class AreaOverlap
    {
        public static bool IsAllowed(EAreaOverlapType allowed, EAreaOverlapType source)
        {
            return (allowed & source) != 0;
        }
    }

    public enum EServerAreaType : byte
    {
        Default,
        Farm,
        Construction
    }

    public enum EAreaMeshType : byte
    {
        ThreeD,
        Flat
    }

    // Marks an IAreaJobDefinition with a parameterless ctor to be registered at start.
    [AttributeUsage(AttributeTargets.Class)]
    public class AreaJobDefinitionAutoLoaderAttribute : Attribute
    {
    }
}
