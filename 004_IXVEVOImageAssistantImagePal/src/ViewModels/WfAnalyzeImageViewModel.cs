/*
 * Keeps the reference configuration selection for the analyze-image workflow in step with its
 * text, alongside the target selection from the base class. A selection-changed command copies the
 * chosen source's name into ReferenceText. For the file-path entry it instead opens a file dialog
 * and swaps in the chosen file. A lost-focus command puts an empty reference back to the HPDotCom
 * source, and SkipInternetCheck reads the resulting texts.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using GalaSoft.MvvmLight.Command;
using IXVEVO.ImageAssistant.ImagePal.Common;
using IXVEVO.ImageAssistant.ImagePal.Common.TR;
using IXVEVO.ImageAssistant.ImagePal.Resources;

namespace IXVEVO.ImageAssistant.ImagePal.ViewModels
{
    /// <summary>
    /// Summary description for WfAnalyzeImageViewModel.
    /// </summary>
    public class WfAnalyzeImageViewModel : WfBaseViewModel
    {
        private const TRConfiguration.Source DefaultReferenceSource = TRConfiguration.Source.HPDotCom;

        private string _referenceText;
        /// <summary>
        /// The enum value cast to int is used as a list index, so the default selection relies on
        /// TRConfiguration.Sources being listed in enum order.
        /// </summary>
        private int _referenceSelectedIndex = (int)DefaultReferenceSource;

        public List<TRConfiguration.Info> ReferenceSources { get; }

        public ICommand ReferenceConfigurationChangedCommand { get; }
        public ICommand ReferenceConfigurationLostFocusCommand { get; }

        public WfAnalyzeImageViewModel()
        {
            CanAnalyze = true;

            ReferenceConfigurationChangedCommand = new RelayCommand(OnReferenceConfigurationChanged);
            ReferenceConfigurationLostFocusCommand = new RelayCommand(OnReferenceConfigurationLostFocus);

            ReferenceSources = new List<TRConfiguration.Info>();
            ReferenceSources.AddRange(TRConfiguration.Sources);

            // Runs once at construction so ReferenceText starts as the default entry's name before
            // it is logged below.
            OnReferenceConfigurationChanged();

            Logger.Default.WriteLine("{0}: '{1}'", Strings.LIST_HDR_TARGET_CONFIG2, TargetText);
            Logger.Default.WriteLine("{0}: '{1}'", Strings.LIST_HDR_REFERENCE_CONFIG2, ReferenceText);
            ((App)System.Windows.Application.Current).WmiProviderHelper.SetNewLastOperation(SubOperationType.Initialize, LastOperationStatusType.Unknown, "");
        }

        private void OnReferenceConfigurationChanged()
        {
            ((App)System.Windows.Application.Current).WmiProviderHelper.SetNewLastOperation(SubOperationType.Initialize, LastOperationStatusType.Unknown, "");

            // A negative index means nothing is selected.
            if (ReferenceSelectedIndex >= 0)
            {
                var i = ReferenceSources[ReferenceSelectedIndex];

                if (i.Id == TRConfiguration.Source.FilePath)
                {
                    // A null or blank result means the dialog produced no file.
                    string selectedFile = FileDialog.GetConfigurationFile(null);

                    if (!string.IsNullOrWhiteSpace(selectedFile))
                    {
                        // At most one file-path entry is kept, and the new one is appended, so its
                        // index is Count - 1.
                        ReferenceSources.RemoveAll(i2 => (i2.Id == TRConfiguration.Source.FilePath));
                        ReferenceSources.Add(new TRConfiguration.Info(TRConfiguration.Source.FilePath, selectedFile));
                        ReferenceSelectedIndex = ReferenceSources.Count - 1;
                    }
                    else
                    {
                        // With no file chosen, this reselects the entry whose name equals the
                        // current text. The last match wins, and the index is -1 if nothing
                        // matches.
                        int index = -1;

                        for (int i2 = 0; i2 < ReferenceSources.Count; i2++)
                        {
                            if (ReferenceSources[i2].Name == ReferenceText)
                            {
                                index = i2;
                            }
                        }

                        ReferenceSelectedIndex = index;
                    }
                }
                else
                {
                    ReferenceText = i.Name;
                }
            }
            else
            {
                // With no selection the text is cleared, and the lost-focus handler then resets
                // it.
                ReferenceText = null;
            }
        }

        private void OnReferenceConfigurationLostFocus()
        {
            if (string.IsNullOrWhiteSpace(ReferenceText))
            {
                // Nothing was specified, force the selection back to the internet source

                for (int i = 0; i < ReferenceSources.Count; i++)
                {
                    if (ReferenceSources[i].Id == TRConfiguration.Source.HPDotCom)
                    {
                        ReferenceSelectedIndex = i;
                        return;
                    }
                }
            }
        }

        public string ReferenceText
        {
            get { return _referenceText; }
            set
            {
                // The browse placeholder is never stored. ReferenceText keeps its previous value,
                // which the cancelled-dialog branch uses to find the earlier entry.
                if (value != Strings.BROWSE_ELLIPSIS)
                {
                    Set(() => ReferenceText, ref _referenceText, value);
                }
            }
        }

        public int ReferenceSelectedIndex
        {
            get { return _referenceSelectedIndex; }
            set { Set(() => ReferenceSelectedIndex, ref _referenceSelectedIndex, value); }
        }

        /// <summary>
        /// This is true only when both texts are non-empty and the reference does not contain the
        /// from-HP source string. For example, two file paths give true.
        /// </summary>
        public override bool SkipInternetCheck()
        {
            return ReferenceText.IsNotNullOrEmpty()
                && TargetText.IsNotNullOrEmpty()
                && !ReferenceText.Contains(Strings.CONFIGURATION_SOURCE_FROM_HP);
        }
    }
}
