using System.Windows.Controls;

namespace DockLite;

public sealed class ShapeBorder : Border
{
    public bool AnimateEffects { get; set; }
    public string EffectName { get; set; } = "Off";
}
