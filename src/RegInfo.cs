/*
 * Holds three 2-D positions from a registration. Each starts as a new PointDouble, so none is null
 * unless a caller sets it to null.
 */
using BraroTec.Peldarel.CommonImaging;

namespace BraroTec.Peldarel.Imaging
{
   public class RegInfo
   {
      private PointDouble _RelativeRigidPosition = new PointDouble();
      public PointDouble RelativeRigidPosition
      {
         get { return _RelativeRigidPosition; }
         set { _RelativeRigidPosition = value; }
      }
      
      private PointDouble _RigidPosition = new PointDouble();
      public PointDouble RigidPosition
      {
         get { return _RigidPosition; }
         set { _RigidPosition = value; }
      }

      private PointDouble _CorrectedRigidPosition = new PointDouble();
      public PointDouble CorrectedRigidPosition
      {
         get { return _CorrectedRigidPosition; }
         set { _CorrectedRigidPosition = value; }
      }
      
      /// <summary>
      /// Formats the rigid and corrected positions with one decimal each in the current culture,
      /// e.g. rigid (1.24, -3) and corrected (0.5, 2) give "1.2,-3.0/0.5,2.0" where the decimal
      /// separator is a point; RelativeRigidPosition is not included.
      /// </summary>
      public override string ToString()
      {
         return string.Format("{0:F1},{1:F1}/{2:F1},{3:F1}", RigidPosition.x,
            RigidPosition.y, _CorrectedRigidPosition.x,
            _CorrectedRigidPosition.y);
      }
   }
}
