using AI;
using Welremex;
using Welremex.Collections.Native;
using Xunit;

public class ColonyTests
{
    [Fact]
    public void LandmarkFilterFindsTheShopBesideItsStandCell()
    {
        var shops = new BlockEntities.Helpers.InstanceTracker<string>(4);
        var chunk = new Vector3Int(16, 0, 32);
        shops.TryAdd(new Vector3Int(20, 5, 40), "shop");
        var plausible = new UnsafeNativeSortedList<ushort, PlausibleLandmark, LandmarkSorter, UnsafePersistentAllocator>(4);
        try
        {
            // as the pathing adds them: keyed by the stand cell, the shop is one cell beside it
            foreach (var landmark in new[] { new LandmarkConnection(new Vector3Byte(3, 5, 8), new Vector3Byte(4, 5, 8), default), new LandmarkConnection(new Vector3Byte(9, 5, 8), new Vector3Byte(10, 5, 8), default) })
                plausible.Add((ushort)landmark.Start.Index, new PlausibleLandmark { Landmark = landmark });
            shops.FilterLandmarks(chunk, null, ref plausible, (colony, shop) => shop == "shop");
            Assert.Equal(1, plausible.Count);
            Assert.Equal(new Vector3Int(20, 5, 40), plausible.GetValueAtIndex(0).Landmark.Location.ToWorld(chunk));
        }
        finally
        {
            plausible.Dispose();
        }
    }
}
