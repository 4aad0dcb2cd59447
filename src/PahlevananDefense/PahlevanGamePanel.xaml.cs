/*
 * Code-behind for a WPF user control whose constructor does nothing beyond loading its XAML
 * markup.
 */
using System.Windows;
using System.Windows.Controls;
using GalmeLin.APP.PahlevananDefense.Models;

namespace GalmeLin.APP.PahlevananDefense
{
    public partial class PahlevanGamePanel : UserControl
    {
        public PahlevanGamePanel()
        {
            // Builds the elements declared in XAML; named elements stay null until this call
            // returns.
            InitializeComponent();
        }
    }
}
