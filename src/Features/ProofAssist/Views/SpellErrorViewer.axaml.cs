/*
 * A user control that shows spell-error results in a grid named DataGridResults and keeps the
 * chosen error in view. Three styled properties hold the error list, the selected error and a
 * command. Each time the selected error changes to one held in the list, a scroll to its row is
 * queued on the UI dispatcher.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Peltebex.ProofMate.Models;

namespace Peltebex.ProofMate.Features.ProofAssist.Views;

public partial class SpellErrorViewer : UserControl
{
    public SpellErrorViewer()
    {
        InitializeComponent();

        // The observable yields the current value on subscription and then every later change.
        this.GetObservable(SelectSpellErrorProperty)
            .Subscribe(tibetErrorRsp =>
            {
                if (tibetErrorRsp is null) return;

                var dataGrid = this.FindControl<DataGrid>("DataGridResults");
                if (dataGrid is null) return;

                // Only items in the bound list have grid rows, so others are ignored; a null list
                // also stops here.
                if (SpellErrors is null || !SpellErrors.Contains(tibetErrorRsp)) return;

                // Background priority lets pending layout finish first, so the row can be scrolled
                // to.
                Dispatcher.UIThread.Post(() =>
                {
                    try
                    {
                        // A null column scrolls to the row without targeting any particular
                        // column.
                        dataGrid.ScrollIntoView(tibetErrorRsp, null);
                    }
                    catch { }
                }, DispatcherPriority.Background);
            });
    }


    public static readonly StyledProperty<ObservableCollection<TibetSpellErrorRsp>> SpellErrorsProperty =
        AvaloniaProperty.Register<SpellErrorViewer, ObservableCollection<TibetSpellErrorRsp>>(
            nameof(SpellErrors));

    public ObservableCollection<TibetSpellErrorRsp> SpellErrors
    {
        get => GetValue(SpellErrorsProperty);
        set => SetValue(SpellErrorsProperty, value);
    }

    public static readonly StyledProperty<TibetSpellErrorRsp> SelectSpellErrorProperty =
        AvaloniaProperty.Register<SpellErrorViewer, TibetSpellErrorRsp>(
            nameof(SelectSpellError));

    public TibetSpellErrorRsp SelectSpellError
    {
        get => GetValue(SelectSpellErrorProperty);
        set => SetValue(SelectSpellErrorProperty, value);
    }

    public static readonly StyledProperty<ICommand> TappedCommandProperty =
        AvaloniaProperty.Register<SpellErrorViewer, ICommand>(
            nameof(TappedCommand));

    public ICommand TappedCommand
    {
        get => GetValue(TappedCommandProperty);
        set => SetValue(TappedCommandProperty, value);
    }
}
