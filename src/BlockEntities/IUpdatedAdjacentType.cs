/*
 * Callback that receives an AdjacentUpdateData when an adjacent update happens.
 */
using Welremex;

namespace BlockEntities
{
    public interface IUpdatedAdjacentType
    {
        void OnUpdateAdjacent(AdjacentUpdateData data);
    }
}
