namespace BraroTec.Peldarel.Imaging.ImageProcessing.CpuRegistration
{
    /// <summary>
    /// Region of an image taken into a registration. Callers pass null, which means the whole image.
    /// </summary>
    public class Mask
    {
    }
}
