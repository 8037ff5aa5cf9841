namespace BraroTec.Peldarel.Imaging.StackProcessing
{
    /// <summary>
    /// Progress of the registration steps, shared by all of them through
    /// TurboRegistration.TurboRegProgressBar.
    /// </summary>
    public class TurboProgressBar
    {
    }
}
