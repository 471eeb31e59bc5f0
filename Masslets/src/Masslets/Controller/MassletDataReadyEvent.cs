namespace Masslets
{
    /// <summary>
    /// Raise a masslets data ready event.
    /// </summary>
    /// <param name="sender">Who raised the event.</param>
    /// <param name="e">Masslet event args containing the data.</param>
    public delegate void MassletDataReadyEventHandler(object sender, MassletEventArgs e);
}
