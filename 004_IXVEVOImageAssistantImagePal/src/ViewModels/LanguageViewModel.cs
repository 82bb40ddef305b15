/*
 * Plain view model holding a language name and a selection flag. Its setters raise no change
 * notifications.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Resources;

namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{
    public class LanguageViewModel : ViewModelBase
    {
        public string Language { get; set; }
        public bool IsSelected { get; set; }
    }
}
