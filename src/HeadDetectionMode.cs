/*
 * Enumerates the three head detection modes, selectable by their names.
 */
namespace Headshot {
    public enum HeadDetectionMode {
        Legacy,

        Strict,

        StrictOrWeakPoint
    }
}
