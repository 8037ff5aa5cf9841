using System;
using System.ComponentModel;
using System.Globalization;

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
		/// Strings are read by ConvertFrom below.
		/// </summary>
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) 
		{
			if (sourceType == typeof(string)) 
			{
				return true;
			}
			return base.CanConvertFrom(context, sourceType);
		}

		/// <summary>
		/// Reads the text that ConvertTo writes: the six switches, then the seven references, in
		/// the order of the full constructor and split by the culture's list separator.
		/// </summary>
		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value) 
		{
			string text = value as string;
			if (text != null) 
			{
				culture = culture ?? CultureInfo.CurrentCulture;
				string[] v = text.Split(new string[] { culture.TextInfo.ListSeparator }, StringSplitOptions.None);
				return new ImageQualityParams(bool.Parse(v[0]), bool.Parse(v[1]), bool.Parse(v[2]), bool.Parse(v[3]), bool.Parse(v[4]), bool.Parse(v[5]),
					double.Parse(v[6], culture), double.Parse(v[7], culture), double.Parse(v[8], culture), double.Parse(v[9], culture),
					double.Parse(v[10], culture), double.Parse(v[11], culture), double.Parse(v[12], culture));
			}
			return base.ConvertFrom(context, culture, value);
		}

		/// <summary>
		/// Writes the parameters as the text that ConvertFrom reads.
		/// </summary>
		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType) 
		{
			ImageQualityParams p = value as ImageQualityParams;
			if (destinationType == typeof(string) && p != null) 
			{
				culture = culture ?? CultureInfo.CurrentCulture;
				return string.Join(culture.TextInfo.ListSeparator + " ", Array.ConvertAll(new object[] {
					p.EnableMeanValue, p.EnableVariance, p.EnableSymmetry, p.EnableNoise, p.EnableEdges, p.EnableClipping,
					p.RefMeanValue, p.RefVariance, p.RefSymmetry, p.RefNoise, p.RefEdges, p.RefClipping, p.RefEdgesOffset }, o => Convert.ToString(o, culture)));
			}
			return base.ConvertTo(context, culture, value, destinationType);
		}
	}
}
