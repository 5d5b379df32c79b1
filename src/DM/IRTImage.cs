namespace DM
{
    /// <summary>
    /// An RT image of a plan's beam.
    /// </summary>
    public interface IRTImage : ISeriesObject
    {
        string RTImageLabel { get; }

        string RTImageDescription { get; }

        string RTImageType { get; }

        double? IsocenterPositionX { get; }

        double? IsocenterPositionY { get; }

        double? IsocenterPositionZ { get; }

        string ReferencedPlanUID { get; }

        int? BeamNumber { get; }
    }
}
