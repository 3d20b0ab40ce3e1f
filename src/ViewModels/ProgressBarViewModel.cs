/*
 * Holds bindable state for a progress dialog: current and maximum values, text, title, whether the
 * cancel button shows, and a cancellation source that the cancel command signals and the reset
 * command replaces.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Peltebex.ProofMate.ViewModels
{
    public partial class ProgressBarViewModel : ViewModelBase
    {
        [ObservableProperty]
        private int _currentValue;

        [ObservableProperty]
        private int _maxValue = 100;

        [ObservableProperty]
        private string _progressText = "";

        [ObservableProperty]
        private string _title = "进度";

        [ObservableProperty]
        private bool _showCancelButton;

        [ObservableProperty]
        private CancellationTokenSource _cancellation;

        public ProgressBarViewModel(bool showCancelButton = true)
        {
            ShowCancelButton = showCancelButton;
            Cancellation = new CancellationTokenSource();
        }


        [RelayCommand(AllowConcurrentExecutions = false)]
        private async Task CancelTask()
        {
            // Signals every token handed out from the current source; a null source makes the
            // command do nothing.
            if (Cancellation is not null)
            {
                await Cancellation.CancelAsync();
            }
        }


        [RelayCommand]
        private void RestCancellationTokenSource()
        {
            // Work started after the reset gets a fresh, uncancelled token, while tokens from the
            // old source keep their old state.
            Cancellation = null;
            Cancellation = new CancellationTokenSource();
        }
    }
}
