namespace DM
{
    /// <summary>
    /// What the points of a contour span.
    /// </summary>
    public enum ContourPointsGeometry
    {
        Unknown,
        Point,
        Line,
        Arc,
    }
}
