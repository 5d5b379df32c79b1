namespace Isolines.Algo
{
    /// <summary>
    /// The way an isobar runs through a grid edge, in grid terms (rows grow downwards, columns to the right).
    /// Isobars run with the values at or above their level on their right-hand side.
    /// </summary>
    public enum IsobarDirection
    {
        /// <summary>Towards the lower row index.</summary>
        Up,
        /// <summary>Towards the higher row index.</summary>
        Down,
        /// <summary>Towards the lower column index.</summary>
        Left,
        /// <summary>Towards the higher column index.</summary>
        Right
    }
}
