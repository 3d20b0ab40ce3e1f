/*
 * Holds the observable state of a progress dialog: current and maximum values, label, title,
 * cancel-button visibility and a cancellation source. The cancel command signals the current
 * source. The reset command replaces it with a fresh one so later work gets an uncancelled token.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Peltebex.ProofMate.ViewModels;

namespace Peltebex.ProofMate.Features.Dialogs;

public partial class ProgressBarViewModel : ViewModelBase
{
    [ObservableProperty]
    private int _currentValue;

    [ObservableProperty]
    private int _maxValue = 100;

    [ObservableProperty]
    private string _progressText = "Progress";
    
    [ObservableProperty]
    private string _title = "Progress Bar";
    
    [ObservableProperty]
    private bool _showCancelButton;
    
    [ObservableProperty]
    private CancellationTokenSource? _cancellation;

    public ProgressBarViewModel(bool showCancelButton = true)
    {
        ShowCancelButton = showCancelButton;
        Cancellation = new CancellationTokenSource();
    }
    

    /// <summary>
    /// With AllowConcurrentExecutions set to false, a second cancel cannot start while CancelAsync
    /// is still running.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task CancelTask()
    {
        if (Cancellation != null)
        {
            await Cancellation.CancelAsync();
        } 
    }
    
    [RelayCommand]
    private void RestCancellationTokenSource()
    {
        Cancellation = null;
        Cancellation = new CancellationTokenSource();
    }
}
