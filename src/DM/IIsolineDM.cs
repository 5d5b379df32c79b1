namespace DM
{
    /// <summary>
    /// An isodose line level.
    /// </summary>
    public interface IIsolineDM
    {
        /// <summary>
        /// The dose level; null when not set.
        /// </summary>
        double? Value { get; set; }
    }
}
