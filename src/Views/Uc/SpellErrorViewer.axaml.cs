/*
 * A DataGrid view of spell errors whose list, selected error and tap command are styled properties
 * set by the host. The constructor subscribes to SelectSpellError, so any change, including one
 * made by the view model, scrolls the grid to that error. The scroll is skipped when nothing is
 * selected, the grid is not found or the error is not in SpellErrors. It is posted at background
 * priority so it runs after pending UI work.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using DialogHostAvalonia;
using Peltebex.ProofMate.Controls;
using Peltebex.ProofMate.Models;
using Peltebex.ProofMate.ViewModels;

namespace Peltebex.ProofMate.Views.Uc
{
     public partial class SpellErrorViewer : UserControl
    {
        public static readonly StyledProperty<ObservableCollection<TibetSpellErrorRsp>> SpellErrorsProperty =
           AvaloniaProperty.Register<SpellErrorViewer, ObservableCollection<TibetSpellErrorRsp>>(nameof(SpellErrors));

        public static readonly StyledProperty<TibetSpellErrorRsp> SelectSpellErrorProperty =
           AvaloniaProperty.Register<SpellErrorViewer, TibetSpellErrorRsp>(nameof(SelectSpellError));

        public static readonly StyledProperty<ICommand?> TappedCommandProperty =
            AvaloniaProperty.Register<SpellErrorViewer, ICommand?>(nameof(TappedCommand));


        public SpellErrorViewer()
        {
            InitializeComponent();

            // GetObservable also emits the current value when subscribed; with nothing selected
            // yet, OnSelectedChanged returns at once.
            this.GetObservable(SelectSpellErrorProperty)
                .Subscribe(OnSelectedChanged);
        }

        public ObservableCollection<TibetSpellErrorRsp> SpellErrors
        {
            get => GetValue(SpellErrorsProperty);
            set => SetValue(SpellErrorsProperty, value);
        }

        public TibetSpellErrorRsp SelectSpellError
        {
            get => GetValue(SelectSpellErrorProperty);
            set => SetValue(SelectSpellErrorProperty, value);
        }

        public ICommand? TappedCommand
        {
            get => GetValue(TappedCommandProperty);
            set => SetValue(TappedCommandProperty, value);
        }


        private void OnSelectedChanged(TibetSpellErrorRsp _)
        {
            // The pushed argument is ignored and the current property value is read instead.
            var selected = SelectSpellError;
            // Clearing the selection leaves the grid where it is scrolled.
            if (selected == null) return;

            var grid = this.FindControl<DataGrid>("ErrorDataGrid");
            if (grid == null) return;

            // 确保数据源存在且包含该项
            if (SpellErrors == null || !SpellErrors.Contains(selected)) return;

            // 用 Dispatcher 延迟执行，UI 线程安全
            Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    // Passing no column brings only the row into view.
                    grid.ScrollIntoView(selected, null);
                }
                catch
                {
                }
            }, DispatcherPriority.Background);
        }
    }
}
