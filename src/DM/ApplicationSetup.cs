/*
 * Holds a brachy plan's application setup as a name, an optional number and a type, all fixed at
 * construction and taken without checks, so any of them may be null.
 */
namespace DM
{
    /// <summary>
    /// An application setup of a brachy plan.
    /// </summary>
    public class ApplicationSetup : IApplicationSetup
    {
        public ApplicationSetup(string _name, int? _number, string _type)
        {
            ApplicationSetupName = _name;
            ApplicationSetupNumber = _number;
            ApplicationSetupType = _type;
        }

        public string ApplicationSetupName { get; }

        public int? ApplicationSetupNumber { get; }

        public string ApplicationSetupType { get; }
    }
}
