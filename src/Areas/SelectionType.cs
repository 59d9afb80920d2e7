/*
 * Kinds of area selection, stored as ushort, with Invalid as the zero value.
 */
namespace Areas
{
    public enum SelectionType : ushort
    {
        Invalid,
        AreaDeletion,
        MakeArea,
        MakeAreaWithSubArgument
    }
}
