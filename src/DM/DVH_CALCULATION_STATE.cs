namespace DM
{
    /// <summary>
    /// Calculation state of a DVH.
    /// </summary>
    public enum DVH_CALCULATION_STATE
    {
        NOT_EXIST,
        CALCULATING,
        SUCCESS,
        FAILURE,
    }
}
