namespace DM
{
    /// <summary>
    /// Kind of plan by its content.
    /// </summary>
    public enum PlanType
    {
        External,
        Brachy,
    }
}
