using System;

namespace DM
{
    /// <summary>
    /// A plan's approval.
    /// </summary>
    public interface IApprovalModule
    {
        ApprovalStatus ApprovalStatus { get; }

        DateTime? ReviewDateTime { get; }

        string ReviewerName { get; }
    }
}
