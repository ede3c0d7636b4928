using Stitchwork.GUI.Kit;
using Stitchwork.Util;
using UnityEngine;

namespace Stitchwork.GUI {
    // Drives the packs tab's live refresh and cover loading while its content shows.
    internal sealed class PacksDriver : KitPanelDriver {
        private void Update() {
            // While the tab's content is hidden, nothing refreshes and queued covers wait.
            if (ContentHidden) return;
            long mark = FrameSections.Stamp();
            CanvasPackManager.TickLive();
            CanvasPackManager.TickCovers();
            FrameSections.AddOutside(3, mark);
        }
    }
}
