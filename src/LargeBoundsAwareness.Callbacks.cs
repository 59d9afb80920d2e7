/*
 * Keeps the chunked index of oversized colliders in step with the mod loader. When the assembly
 * loads it compiles the list-collecting callback, on quit it frees every native table, and it
 * cancels block changes whose new type would overlap a stored large collider or a solid cell.
 */
using Welremex;
using Welremex.Collections.Native;
using Unity.Burst;
using Unity.Collections;
using Unity.Mathematics;

public static partial class LargeBoundsAwareness
{
    public class Callbacks : ModLoaderInterfaces.IOnQuit, ModLoaderInterfaces.IModCallbackConsumer, ModLoaderInterfaces.IOnAssemblyLoaded, ModLoaderInterfaces.IOnTryChangeBlock
    {
        public void OnAssemblyLoaded(string path)
        {
            AddToListFunctionPointer = BurstCompiler.CompileFunctionPointer<ProcessQueryResult>(Bursted.AddToList);
        }

        public void OnQuit()
        {
            Dispose();
        }

        public void OnTryChangeBlock(ModLoader.OnTryChangeBlockData data)
        {
            Vector3Int vec = data.Position;
            var typeNew = data.TypeNew;
            // Types carrying this behaviour flag skip the overlap check entirely, as does air
            // below, so removing a block is never cancelled here.
            if (typeNew.HasBehaviourRecursive("maybeDependent", out var behaviour) && behaviour.GetAsOrDefault("ignoreLargeBoundsAwareness", false))
            {
                return;
            }
            if (data.TypeNew == BlockTypes.BuiltinBlocks.Types.air)
            {
                return;
            }
            if (HasPlacementOverlap((int3)vec, typeNew))
            {
                // Both the consumed result and the callback state are set to mark the change as
                // cancelled.
                data.CallbackConsumedResult = EServerChangeBlockResult.CancelledByCallback;
                data.CallbackState = ModLoader.OnTryChangeBlockData.ECallbackState.Cancelled;
                return;
            }
        }
    }
}
