namespace DM
{
    /// <summary>
    /// An application setup of a brachy plan.
    /// </summary>
    public interface IApplicationSetup
    {
        string ApplicationSetupName { get; }

        int? ApplicationSetupNumber { get; }

        string ApplicationSetupType { get; }
    }
}
