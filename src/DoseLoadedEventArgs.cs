/*
 * Carries the dose whose provider finished initializing, for the DoseLoaded event.
 */
using DM;

namespace BL
{
  public class DoseLoadedEventArgs
  {
    public IDose Dose;
  }
}
