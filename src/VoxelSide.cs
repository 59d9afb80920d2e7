/// <summary>
/// One bit for each cube face; All combines all six, and Horizontal leaves out both y faces.
/// </summary>
[System.Flags]
public enum VoxelSide : byte
{
    None   = 0,
    xPlus  = 1,
    xMin   = 2,
    yPlus  = 4,
    yMin   = 8,
    zPlus  = 16,
    zMin   = 32,

    All    = 1 | 2 | 4 | 8 | 16 | 32,
    Horizontal = 1 | 2 | 16 | 32,
}
