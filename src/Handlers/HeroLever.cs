namespace Stitchwork.Handlers
{
    /// <summary>The hero recolour's three levers, each one line key in _hero.txt.</summary>
    public enum HeroLever
    {
        Hue,
        Saturation,
        Brightness,
    }
}
