/*
 * Shows a dialog listing channels one per line, each with a "- " prefix, and records whether the
 * user chose to recalibrate or cancel before closing the dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;

namespace CalibrationUtilityTool.ViewModels.CalibrationViewModels
{
    [POCOViewModel]
    public class RecalibrationViewModel : ViewModelBase
    {
        public virtual string Channels { get; set; }

        public bool NeedToRecalibrate { get; set; }

        public bool WasCanceled { get; set; }

        /// <summary>
        /// For channels "A" and "B", Channels becomes "- A" and "- B" on separate lines.
        /// </summary>
        protected RecalibrationViewModel(List<string> channels)
        {
            var channelsList =
                channels.Select(channel => new StringBuilder(channel).Insert(0, "- ").ToString())
                    .ToList();

            Channels = string.Join(Environment.NewLine, channelsList);
        }

        public static RecalibrationViewModel Create(List<string> channels)
        {
            return ViewModelSource.Create(() => new RecalibrationViewModel(channels));
        }

        /// <summary>
        /// The flag is set before closing so it is already in place once the dialog is gone.
        /// </summary>
        public void Cancel()
        {
            WasCanceled = true;
            ((ICurrentWindowService)GetService<ICurrentDialogService>()).Close();
        }

        public void Recalibrate()
        {
            NeedToRecalibrate = true;
            ((ICurrentWindowService)GetService<ICurrentDialogService>()).Close();
        }
    }
}
