using System;

namespace MassTools
{
    /// <summary>
    /// Event args containing the data from a mass tool.
    /// </summary>
    public class MassToolEventArgs : EventArgs
    {
        /// <summary>
        /// Measured bandwidth in Mbit/s. AvailableBW_PTR fills it from PTREventArgs.m_PTR_bw; it is
        /// set only in the constructor.
        /// </summary>
        double data;

        /// <summary>
        /// Set data in the event args constructor.
        /// </summary>
        /// <param name="dt">Data to be passed through the event: the measured bandwidth in Mbit/s.</param>
        public MassToolEventArgs(double dt)
        {
            data = dt;
        }

        /// <summary>
        /// Returns the data contained in the event args.
        /// </summary>
        public double mData
        {
            get { return data; }
        }
    }
}
