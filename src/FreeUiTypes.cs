/*
 * Enums choosing an optional glyph for buttons and icon for inputs.
 */
namespace EvneRio
{
    public enum FreeButtonGlyph
    {
        None,
        Connection
    }

    public enum FreeInputIcon
    {
        None,
        Globe,
        User,
        Lock
    }
}
