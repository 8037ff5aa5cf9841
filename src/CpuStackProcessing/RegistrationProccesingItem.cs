/*
 * Holds a reference image path, a source path and a destination path for registration work,
 * together with a RegInfo for the positions found. Both constructors create a fresh RegInfo, so it
 * starts non-null.
 */
using BraroTec.Peldarel.Imaging;

namespace BraroTec.Peldarel.Imaging.CpuStackProcessing
{
   public class RegistrationProccesingItem
   {
      public string refName = "";
      public string srcName = "";
      public string dstName = "";
      private RegInfo _RegInfo;
      public RegistrationProccesingItem()
      {
         RegInfo = new RegInfo();
      }

      public RegistrationProccesingItem(string srcReference, string src, string dst)
      {
         RegInfo = new RegInfo();
         refName = srcReference;
         srcName = src;
         dstName = dst;
      }
      
      public RegInfo RegInfo
      {
         get { return _RegInfo; }
         set { _RegInfo = value; }
      }
   }
}
