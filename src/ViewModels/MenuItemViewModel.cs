/*
 * Describes one menu entry through plain settable properties with no change notification, and
 * nests child entries through Items.
 */
using System.Collections.Generic;
using System.Windows.Input;

namespace Peltebex.ProofMate.ViewModels
{
    public class MenuItemViewModel
    {
        public string Header { get; set; }
        public string PathIcon { get; set; }
        public ICommand Command { get; set; }
        /// <summary>
        /// Children use this same type, so submenus can nest to any depth; the list is null unless
        /// set.
        /// </summary>
        public List<MenuItemViewModel> Items { get; set; }
        public bool IsSeparator { get; set; }
        public bool IsParameter { get; set; }
        public bool WrapHeader { get; set; }
    }
}
