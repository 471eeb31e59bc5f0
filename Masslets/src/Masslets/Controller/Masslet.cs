namespace Masslets
{
    /// <summary>
    /// Abstract base class for all masslets. 
    /// </summary>
    public abstract class Masslet
    {
        /// <summary>
        /// Holds no state of its own; each derived masslet sets itself up and reports success
        /// through Start and Stop.
        /// </summary>
        public Masslet()
        {
        }

        /// <summary>
        /// Start the masslets execution, return true if the masslet was started successfully.
        /// </summary>
        public abstract bool Start();

        /// <summary>
        /// Stop the masslets execution, return true if the masslet was stopped successfully.
        /// </summary>
        public abstract bool Stop();

    }

}
