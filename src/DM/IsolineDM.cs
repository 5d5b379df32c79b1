namespace DM
{
    /// <summary>
    /// An isodose line level.
    /// </summary>
    public class IsolineDM : IIsolineDM
    {
        public IsolineDM(double? _value)
        {
            Value = _value;
        }

        public double? Value { get; set; }
    }
}
