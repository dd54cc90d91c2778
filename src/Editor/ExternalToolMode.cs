/*
 * Lists three external tool modes; StartAndForget is the zero default.
 */
namespace RALRAREX.Editor {
    public enum ExternalToolMode {
        StartAndForget = 0,
        StreamProcessor = 1,
        InPlaceFileProcessor = 2
    }
}
