using System;
using System.ComponentModel;

namespace BraroTec.Peldarel.Imaging.Config
{
    public class ArtImagingSettingsConverter : ExpandableObjectConverter
    {
        /// <summary>
        /// Reports that it can convert to ArtImagingSettings and from string, so a property grid
        /// shows the settings as expandable. The conversion itself is left to the base class.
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
    }
}
