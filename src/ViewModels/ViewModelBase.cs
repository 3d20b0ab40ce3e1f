using CommunityToolkit.Mvvm.ComponentModel;

namespace Peltebex.ProofMate.ViewModels;

public class ViewModelBase : ObservableObject
{
}
