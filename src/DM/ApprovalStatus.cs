namespace DM
{
    /// <summary>
    /// DICOM Approval Status.
    /// </summary>
    public enum ApprovalStatus
    {
        UNAPPROVED,
        APPROVED,
        REJECTED,
    }
}
