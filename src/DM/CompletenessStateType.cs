namespace DM
{
    /// <summary>
    /// NotLoaded: the object is known only from a reference; Complete: its own file has been read.
    /// </summary>
    public enum CompletenessStateType
    {
        NotLoaded,
        Complete,
        COMPLETE = Complete,
        Good = Complete,
    }
}
