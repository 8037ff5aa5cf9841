/*
 * A list of processing steps; its static ProcessingStepList is one list shared by every instance.
 */
using System.Collections.Generic;

namespace BraroTec.Peldarel.Imaging.CpuStackProcessing
{
   public class ProcessingSteps : List<ProcessingStep>
   {
      public static List<ProcessingStep> ProcessingStepList = new List<ProcessingStep>();
   }
}
