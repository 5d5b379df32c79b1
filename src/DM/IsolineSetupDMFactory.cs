/*
 * Builds isoline values and the setup that groups them by passing each argument straight to the
 * IsolineDM and IsolineSetupDM constructors, with no checks.
 */
using System.Collections.Generic;

namespace DM
{
    /// <summary>
    /// Creates isodose lines and their setup.
    /// </summary>
    public class IsolineSetupDMFactory : IIsolineSetupDMFactory
    {
        public IIsolineDM CreateIsoline(double? _value)
        {
            return new IsolineDM(_value);
        }

        public IIsolineSetupDM CreateIsolineSetup(IEnumerable<IIsolineDM> _isolines)
        {
            return new IsolineSetupDM(_isolines);
        }
    }
}
