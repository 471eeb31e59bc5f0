namespace MassTools
{
    /// <summary>
    /// Raise a mass tool's data ready event.
    /// </summary>
    /// <param name="sender">Who raised the event.</param>
    /// <param name="e">Mass tool event args containing the data.</param>
    public delegate void MassToolDataReadyEventHandler(object sender, MassToolEventArgs e);
}
