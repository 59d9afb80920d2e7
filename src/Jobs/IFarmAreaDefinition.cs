/*
 * Farm area definition that gives its stages as an array of ushort values.
 */
namespace Jobs
{
    public interface IFarmAreaDefinition
    {
        ushort[] Stages { get; }
    }
}
