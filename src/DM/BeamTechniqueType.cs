namespace DM
{
    /// <summary>
    /// How a beam is delivered: static fields, arcs, or dynamic (modulated) fields.
    /// </summary>
    public enum BeamTechniqueType
    {
        Unknown,
        Static,
        Arc,
        Dynamic,
    }
}
