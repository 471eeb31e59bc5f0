using System;

namespace Masslets
{
    /// <summary>
    /// Event args containing the data from a masslet.
    /// </summary>
    public class MassletEventArgs : EventArgs
    {
        byte[] data;

        /// <summary>
        /// Set data in the event args constructor.
        /// </summary>
        /// <param name="dt">Data to be passed through the event. </param>
        public MassletEventArgs(byte[] dt)
        {
            // The array is kept by reference, so changes the sender makes after raising the event
            // show in every handler.
            data = dt;
        }

        /// <summary>
        /// Returns the data contained in the event args.
        /// </summary>
        public byte[] mData
        {
            get { return data; }
        }
    }
}
