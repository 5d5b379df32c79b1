namespace DM
{
    /// <summary>
    /// Colour palettes of images.
    /// </summary>
    public enum ColorPalette
    {
        EGray,
        Rainbow,
        IBA,
        JET_TRANSPARENT,
    }
}
