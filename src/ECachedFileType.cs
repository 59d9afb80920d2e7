/// <summary>
/// How the client treats a file from the file table.
/// </summary>
public enum ECachedFileType : byte
{
    Binary,
    Icon,
    MeshPly,
    MeshObj,
    MeshGLBObject,
    BlockTextureAlbedo,
    BlockTextureNormal,
    BlockTextureSpecial1,
    BlockTextureSpecial2,
    NPCTextureGamma,
    NPCTextureLinear
}
