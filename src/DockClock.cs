using System.Windows.Controls;

namespace DockLite;

public sealed class DockClock : Control
{
    public bool CompactLayout { get; set; }
    public void Update(ClockSettings clock, DateTime now, int itemCount) { }
    public void SetMotionPaused(bool paused) { }
    public void SetPillShape(bool pill) { }
}
