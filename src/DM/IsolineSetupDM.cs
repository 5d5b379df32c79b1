/*
 * Keeps the isodose lines shown in a list copied once from the constructor's input, so later
 * changes to that sequence are not seen.
 */
using System.Collections.Generic;

namespace DM
{
    /// <summary>
    /// The isodose lines shown.
    /// </summary>
    public class IsolineSetupDM : IIsolineSetupDM
    {
        public IsolineSetupDM(IEnumerable<IIsolineDM> _isolines)
        {
            mIsolines = new List<IIsolineDM>(_isolines);
        }

        public IEnumerable<IIsolineDM> IsolinesList
        {
            get { return mIsolines; }
        }

        public void RemoveIsoline(IIsolineDM _isoline)
        {
            // Removes only the first equal entry; an absent one is ignored.
            mIsolines.Remove(_isoline);
        }

        private readonly List<IIsolineDM> mIsolines;
    }
}
