/*
 * Maps ImageComparedStatus values to asset image paths at three sizes, and maps a status to a
 * legend style. The base converter holds the full mapping. The two derived converters call it and
 * then replace only the Older and SignatureNotFound images with medium or small versions.
 * ConvertBack on the base class reverses only four of the paths.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using IXVEVO.ImageAssistant.ImagePal.Properties;


namespace IXVEVO.ImageAssistant.ImagePal.Common
{
    /// <summary>
    /// StatusToImage MainWindow 64px style converter
    /// </summary>
    public class StatusToImageConverterBase : IValueConverter
    {
        #region ** methods
        public virtual object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string imagePath = string.Empty;
            // Statuses with no case here give an empty path.
            switch ((ComponentManager.ImageComparedStatus)value)
            {
                case ComponentManager.ImageComparedStatus.InTarget:
                    imagePath = @"Assets\InTarget.png";
                    break;
                case ComponentManager.ImageComparedStatus.InBase:
                // Two statuses share this image, so ConvertBack can only return InBase for it.
                case ComponentManager.ImageComparedStatus.InBothDiff:
                    imagePath = @"Assets\InBase.png";
                    break;
                case ComponentManager.ImageComparedStatus.InBothSame:
                    imagePath = @"Assets\BothSame.png";
                    break;
                case ComponentManager.ImageComparedStatus.InBothDiffVersion:
                    imagePath = @"Assets\BothDiff.png";
                    break;
                case ComponentManager.ImageComparedStatus.InBothDiffVersionOlder:
                    imagePath = @"Assets\Old.png";
                    break;
                case ComponentManager.ImageComparedStatus.SignatureInvalid:
                    imagePath = @"Assets\Warning.png";
                    break;
                case ComponentManager.ImageComparedStatus.ActionRequired:
                    imagePath = @"Assets\ActionRequired.png";
                    break;
                case ComponentManager.ImageComparedStatus.InBaseNotInstalled:
                    imagePath = @"Assets\GrayBang.png";
                    break;
                case ComponentManager.ImageComparedStatus.SignatureNotFound:
                    imagePath = @"Assets\YellowBang.png";
                    break;
            }
            return imagePath;
        }

        public virtual object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any path not matched below, such as "Assets\Old.png", yields this default. The
            // comparisons are exact and case-sensitive.
            ComponentManager.ImageComparedStatus pstatus = ComponentManager.ImageComparedStatus.InBothDiffVersion;
            string str = (string)value;

            if (str == @"Assets\InTarget.png")
            {
                pstatus = ComponentManager.ImageComparedStatus.InTarget;
            }
            else if (str == @"Assets\InBase.png")
            {
                pstatus = ComponentManager.ImageComparedStatus.InBase;
            }
            else if (str == @"Assets\BothSame.png")
            {
                pstatus = ComponentManager.ImageComparedStatus.InBothSame;
            }
            else if (str == @"Assets\BothDiff.png")
            {
                pstatus = ComponentManager.ImageComparedStatus.InBothDiffVersion;
            }
            return pstatus;
        }
        #endregion
    }

    public class StatusToImageConverter : StatusToImageConverterBase
    {
        #region ** methods
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The base path is computed first and then overridden for two statuses; for example,
            // InBothSame still gives BothSame.png. The inherited ConvertBack does not recognize
            // the medium paths and returns its default for them.
            string imagePath = (string)base.Convert(value, targetType, parameter, culture);
            switch ((ComponentManager.ImageComparedStatus)value)
            {
                case ComponentManager.ImageComparedStatus.InBothDiffVersionOlder:
                    // Higher version
                    imagePath = @"Assets\OldMedium.png";
                    break;
                case ComponentManager.ImageComparedStatus.SignatureNotFound:
                    imagePath = @"Assets\YellowBangMedium.png";
                    break;
            }

            return imagePath;
        }
        #endregion
    }

    public class StatusToImageConverterSmall : StatusToImageConverterBase
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Same pattern as the medium converter, but with the small image variants.
            string imagePath = (string)base.Convert(value, targetType, parameter, culture);
            switch ((ComponentManager.ImageComparedStatus)value)
            {
                case ComponentManager.ImageComparedStatus.InBothDiffVersionOlder:
                    // Higher version
                    imagePath = @"Assets\OldSmall.png";
                    break;
                case ComponentManager.ImageComparedStatus.SignatureNotFound:
                    imagePath = @"Assets\YellowBangSmall.png";
                    break;
            }
            return imagePath;
        }
    }
    /// <summary>
    /// convert security status to style of legend controls
    /// </summary>
    public class SecurityStatusToImageStyleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Style st;
            // The value must be a boxed ImageComparedStatus, or the unboxing throws.
            ComponentManager.ImageComparedStatus pstatus = (ComponentManager.ImageComparedStatus)value;
            try
            {
                // Only SignatureNotFound gets the yellow-bang legend style; every other status
                // gets the plain legend style.
                if (pstatus == ComponentManager.ImageComparedStatus.SignatureNotFound)
                {
                    st = Application.Current.FindResource(@"YellowBangSmallLegends") as Style;
                }
                else
                {
                    st = Application.Current.FindResource(@"Legends") as Style;
                }
            }
            catch (Exception)
            {
                // A missing resource key makes FindResource throw, and the result is then null.
                st = null;
            }
            return st;
        }

        public virtual object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
