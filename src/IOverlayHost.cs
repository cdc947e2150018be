/*
 * Contract for adding keyed text overlays, each removable through its returned handle.
 */
using System.Collections.Generic;

namespace Headshot {
    public interface IOverlayHandle {
        void Remove();
    }

    public interface IOverlayHost {
        IOverlayHandle AddOverlay(IDictionary<string, string> tokens, string language);
    }
}
