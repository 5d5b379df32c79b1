namespace Pop
{
    /// <summary>
    /// Gives the object IDs of loaded objects.
    /// </summary>
    public interface IGeneratorID
    {
        /// <summary>
        /// A new ID, never given before; thread-safe.
        /// </summary>
        long GenerateNewID();
    }
}
