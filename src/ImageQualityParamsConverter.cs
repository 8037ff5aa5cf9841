using System;
using System.ComponentModel;

namespace BraroTec.Peldarel.Imaging
{
	/// <summary>
	/// Summary description for ImageQualityParamsConverter.
	/// </summary>
	/// <remarks>http://msdn.microsoft.com/en-us/library/aa302334.aspx</remarks>
	public class ImageQualityParamsConverter : ExpandableObjectConverter 
	{
		/// <summary>
		/// Converting to ImageQualityParams is claimed here; any other destination type is left to
		/// ExpandableObjectConverter.
		/// </summary>
		public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType) 
		{
			if (destinationType == typeof(ImageQualityParams)) 
			{
				return true;
			}
			return base.CanConvertTo(context, destinationType);
		}

		/// <summary>
		/// CanConvertFrom reports strings as convertible, but ConvertFrom is not overridden, so the
		/// actual conversion comes from the base class.
		/// </summary>
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) 
		{
			if (sourceType == typeof(string)) 
			{
				return true;
			}
			return base.CanConvertFrom(context, sourceType);
		}
	}
}
