/*
 * Event data carrying a series and an image together.
 */
using DM;
using System;

namespace BL
  {
  public class ImageLoadedEventArgs : EventArgs
  {
    public ISeries Series;
    public IImage  Image;
  }
}
