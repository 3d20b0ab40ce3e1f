/*
 * Backs the paragraph-setup dialog. Confirm closes the dialog through the injected dialog service
 * with true, but only once a paragraph count has been set. Cancel closes it without passing a
 * value.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Peltebex.ProofMate.Abstractions;
using Peltebex.ProofMate.Controls.Toast;
using Peltebex.ProofMate.ViewModels;

namespace Peltebex.ProofMate.Features.Dialogs;

public partial class ParagraphInitDialogViewModel(IDialogService dialogs) : ViewModelBase
{
    [ObservableProperty] 
    private int _paragraphCount=-1;
    
    [ObservableProperty]
    private int _checkedParagraphCount;
    
    private readonly IDialogService _dialogs = dialogs;
    
    private WindowToastManager? _toastManager;
    
    public WindowToastManager? ToastManager
    {
        get => _toastManager;
        set  => _toastManager = value; 
    }

    [RelayCommand]
    private void Confirm()
    {
        if (ParagraphCount < 0)
        {
            // The view assigns ToastManager after loading. Until then the warning is silently
            // skipped and the dialog stays open.
            ToastManager?.ShowWarning(L("statistics.nothing"));
            return;
        }
        _dialogs.Close<ParagraphInitDialogViewModel>(true);
    }

    [RelayCommand]
    private void Cancel()
    {
        _dialogs.Close<ParagraphInitDialogViewModel>();
    }
}
