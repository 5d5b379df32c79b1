namespace DM
{
    /// <summary>
    /// Holds the palette an image is drawn with.
    /// </summary>
    public interface IColorPallete
    {
        ColorPalette ColorPallete { get; set; }
    }
}
