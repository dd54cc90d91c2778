/*
 * Wrap modes stored as short; Undefined, zero, is the default.
 */
namespace RALRAREX.Editor {
    public enum LineWrapMode : short {
        Undefined = 0,
        HardColumnBound = 1,
        SoftColumnBound = 2,
        HardViewportBound = 3,
        SoftViewportBound = 4,
    }
}
