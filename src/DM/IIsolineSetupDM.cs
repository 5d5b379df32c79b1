using System.Collections.Generic;

namespace DM
{
    /// <summary>
    /// The isodose lines shown.
    /// </summary>
    public interface IIsolineSetupDM
    {
        IEnumerable<IIsolineDM> IsolinesList { get; }

        void RemoveIsoline(IIsolineDM _isoline);
    }
}
