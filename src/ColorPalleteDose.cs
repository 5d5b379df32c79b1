/*
 * Holds a settable color palette and exposes it through the IColorPallete interface.
 */
using DM;

namespace BL
{
    public class ColorPalleteDose : IColorPallete
    {
        public ColorPalleteDose()
        { }
        public ColorPalette ColorPallete {get; set;}
    }
}
