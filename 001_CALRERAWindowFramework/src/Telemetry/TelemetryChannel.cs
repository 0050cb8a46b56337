using System;

namespace CALRERA.WindowFramework.Telemetry
{
    /// <summary>
    /// Each channel is its own bit, and All = 511. A new channel takes 512 and must also be added to
    /// All.
    /// </summary>
    [Flags]
    public enum TelemetryChannel
    {
        None = 0,
        WindowGeometry = 1,
        PointerHitTest = 2,
        Tooltips = 4,
        ContextMenu = 8,
        WindowSnapping = 16,
        WindowDocking = 32,
        CoreApi = 64,
        OverlayUi = 128,
        VisualScripting = 256,
        All = WindowGeometry | PointerHitTest | Tooltips | ContextMenu | WindowSnapping | WindowDocking | CoreApi | OverlayUi | VisualScripting
    }
}
