using System;
using System.ComponentModel;
using System.Globalization;

namespace BraroTec.Peldarel.Imaging.Config
{
    public class ArtImagingSettingsConverter : ExpandableObjectConverter
    {
        /// <summary>
        /// Reports that it can convert to ArtImagingSettings and from string, so a property grid
        /// shows the settings as expandable. Strings are read by ConvertFrom below.
        /// </summary>
        public override bool CanConvertTo(ITypeDescriptorContext context, System.Type destinationType)
        {
            if (destinationType == typeof(ArtImagingSettings))
            {
                return true;
            }
            return base.CanConvertTo(context, destinationType);
        }

        public override bool CanConvertFrom(ITypeDescriptorContext context, System.Type sourceType)
        {
            if (sourceType == typeof(string))
            {
                return true;
            }

            return base.CanConvertFrom(context, sourceType);
        }

        /// <summary>
        /// Reads the text that ConvertTo writes: the four switches in the order of their
        /// properties, split by the culture's list separator.
        /// </summary>
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            string text = value as string;
            if (text != null)
            {
                string[] v = text.Split(new string[] { (culture ?? CultureInfo.CurrentCulture).TextInfo.ListSeparator }, StringSplitOptions.None);
                return new ArtImagingSettings { LoadXtImageDatabar = bool.Parse(v[0]), ReadAllMetadata = bool.Parse(v[1]), ReadFeiMetadata = bool.Parse(v[2]), RestoreXtImageDatabar = bool.Parse(v[3]) };
            }
            return base.ConvertFrom(context, culture, value);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, System.Type destinationType)
        {
            ArtImagingSettings s = value as ArtImagingSettings;
            if (destinationType == typeof(string) && s != null)
            {
                return string.Join((culture ?? CultureInfo.CurrentCulture).TextInfo.ListSeparator + " ", s.LoadXtImageDatabar, s.ReadAllMetadata, s.ReadFeiMetadata, s.RestoreXtImageDatabar);
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
