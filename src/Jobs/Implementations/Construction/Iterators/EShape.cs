/*
 * Shapes a construction area can be iterated as: boxes, walls or cylinders.
 */
namespace Jobs.Implementations.Construction.Iterators
{
    public enum EShape
    {
        FullBox,
        HollowBox,
        Walls,
        WallsCylinder,
        SolidCylinder
    }
}
