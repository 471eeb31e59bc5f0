namespace Masslets
{
    /// <summary>
    /// Specify the event with image of type System.Drawing.Image to the visualizer.
    /// </summary>
    /// <param name="sender">Who raised the event.</param>
    /// <param name="e">Event arguments which contains the image.</param>
    public delegate void ImageRefReadyEventHandler(object sender, ImageEventArgs e);

}
