using System.Collections.Generic;

namespace DM
{
    /// <summary>
    /// Creates isodose lines and their setup.
    /// </summary>
    public interface IIsolineSetupDMFactory
    {
        IIsolineDM CreateIsoline(double? _value);

        IIsolineSetupDM CreateIsolineSetup(IEnumerable<IIsolineDM> _isolines);
    }
}
