using System;
using System.Drawing;

namespace Masslets
{
    /// <summary>
    /// Event arguments containing an image in the form of System.Drawing.Image.
    /// </summary>
    public class ImageEventArgs : EventArgs
    {
        Image image;

        /// <summary>
        /// Set the image in the event args constructor.
        /// </summary>
        /// <param name="im">Image of type System.Drawing.Image</param>
        public ImageEventArgs(Image im)
        {
            // The reference is kept as given, without a copy or null check, so every handler
            // shares the caller's Image object.
            image = im;
        }

        /// <summary>
        /// Return the image that comes with the args.
        /// </summary>
        public Image mImage
        {
            get { return image; }
        }
    }
}
