namespace MassTools
{
    /// <summary>
    /// Abstract base class for all mass tools.
    /// </summary>
    public abstract class MassTool
    {
        /// <summary>
        /// Start the mass tool's execution, return true if the tool was started successfully.
        /// </summary>
        public abstract bool Start();

        /// <summary>
        /// Stop the mass tool's execution, return true if the tool was stopped successfully.
        /// </summary>
        public abstract bool Stop();

    }

}
