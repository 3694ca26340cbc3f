/*
 * A sealed ContextMenuItem that adds nothing to the base type.
 */
namespace CALNOREN.Interlink
{
    public sealed class TextContextMenuItem : ContextMenuItem
    {
        public TextContextMenuItem() : base()
        {
        }
    }
}
