/*
 * Pairs a source file path with the path its result goes to; ProcessingLoopParallel builds one of
 * these for each input file.
 */
namespace BraroTec.Peldarel.Imaging.CpuStackProcessing
{
   public class ProccesingItem
   {
      public string srcName = "";
      public string dstName = "";

      public ProccesingItem()
      {   
      }
     
      public ProccesingItem(string src, string dst)
      {
         srcName = src;
         dstName = dst;
      }
   }
}
