/*
 * Holds one quick-input entry as three observable strings. Rest sets all three back to empty,
 * which raises a change notification for each.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Peltebex.ProofMate.Models;

public partial class QuickInputEntry : ObservableObject
{
    public void Rest()
    {
        Trigger = string.Empty;
        Content = string.Empty;
        Description = string.Empty;
    }

    [ObservableProperty] private string _trigger = string.Empty;

    [ObservableProperty] private string _content = string.Empty;

    [ObservableProperty] private string _description = string.Empty;
}
