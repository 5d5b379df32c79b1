/*
 * Holds a plan's approval status, optional review time and reviewer name, all fixed at
 * construction and taken without checks; the time is null when none was given.
 */
using System;

namespace DM
{
    /// <summary>
    /// A plan's approval.
    /// </summary>
    public class ApprovalModule : IApprovalModule
    {
        public ApprovalModule(ApprovalStatus _approval_status, DateTime? _review_date_time, string _reviewer_name)
        {
            ApprovalStatus = _approval_status;
            ReviewDateTime = _review_date_time;
            ReviewerName = _reviewer_name;
        }

        public ApprovalStatus ApprovalStatus { get; }

        public DateTime? ReviewDateTime { get; }

        public string ReviewerName { get; }
    }
}
