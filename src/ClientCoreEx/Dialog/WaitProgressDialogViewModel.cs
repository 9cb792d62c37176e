/*
 * Drives the look of a wait or progress dialog through bindable properties. Each setter goes
 * through SetProperty, so bound controls refresh on every change. The two setup methods choose
 * between a circular indeterminate look and a linear determinate one by setting range, style, mode
 * and size together. Until one of them runs, Style is null and Width and Height are 0.
 */
using System.Threading;
using System.Windows;
using ClientCoreEx.Configuration;

namespace ClientCoreEx.Dialog
{
    public class WaitProgressDialogViewModel : NotifyPropertyChangedEx
    {
        private double value = 0;
        private int minimum = 0;
        private int maximum = 100;


        /// <summary>
        /// Configures a 50 by 50 circular bar in indeterminate mode and also resets the range to
        /// 0–100.
        /// </summary>
        public void RunLongTaskWaitCircularProgressBarAsync(CancellationToken token)
        {
            Minimum = 0;
            Maximum = 100;
            // FindResource searches the current application's resources. The as cast leaves Style
            // null if the resource found is not a Style.
            Style = Application.Current.FindResource("MaterialDesignCircularProgressBar") as Style;
            IsIndeterminate = true;
            Width = 50;
            Height = 50;
        }

        /// <summary>
        /// Configures a 300 by 50 linear bar in determinate mode, where Value sets the fill within
        /// 0–100. For example, a Value of 25 fills a quarter.
        /// </summary>
        public void RunLongTaskWaitLinearProgressBarAsync(CancellationToken token)
        {
            Minimum = 0;
            Maximum = 100;
            Style = Application.Current.FindResource("MaterialDesignLinearProgressBar") as Style;
            IsIndeterminate = false;
            Width = 300;
            Height = 50;
        }

        public double Value
        {
            get => value;
            set
            {
                SetProperty(ref this.value, value);
            }
        }
        public int Minimum
        {
            get => minimum; set
            {
                SetProperty(ref minimum, value);
            }
        }
        public int Maximum { get => maximum; set => SetProperty(ref maximum, value); }


        private bool isIndeterminate = false;

        private string promptText = "Processing, please later... ";

        public bool IsIndeterminate { get => isIndeterminate; set => SetProperty(ref isIndeterminate, value); }

        /// <summary>
        /// Each view model starts with its own new token source, and the setter can replace it.
        /// </summary>
        public CancellationTokenSource cts { get; set; } = new CancellationTokenSource();

        public string PromptText { get => promptText; set => SetProperty(ref promptText, value); }
        public Style Style
        {
            get => style;
            set
            {
                SetProperty(ref style, value);
            }
        }

        public int Width
        {
            get => width;
            set
            {
                SetProperty(ref width, value);
            }
        }

        public int Height
        {
            get => height;
            set
            {
                SetProperty(ref height, value);
            }
        }

        private Style style;
        private int width;
        private int height;

    }
}
