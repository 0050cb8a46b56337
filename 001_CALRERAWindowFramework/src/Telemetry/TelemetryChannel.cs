using System;

namespace CALRERA.WindowFramework.Telemetry
{
    /// <summary>
    /// Each channel is its own bit, and All = 63. A new channel takes 64 and must also be added to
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
        All = WindowGeometry | PointerHitTest | Tooltips | ContextMenu | WindowSnapping | WindowDocking
    }
}
