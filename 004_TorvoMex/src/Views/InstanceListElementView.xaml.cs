/*
 * Code-behind with no logic of its own: the constructor only loads the XAML layout.
 */
using TorvoMex.ViewModel;
using System;
using System.Windows;
using System.Windows.Controls;

namespace TorvoMex.Views
{
    /// <summary>
    /// Interaction logic for InstanceListElementView.xaml
    /// </summary>
    public partial class InstanceListElementView : UserControl
    {
        public InstanceListElementView()
        {
            try
            {
                InitializeComponent();
            }
            catch (Exception ex)
            {
                // Logged rather than thrown, so the control is still constructed.
                MainWindow.PrintText("InstanceListElementView :: Constructor :: Error Message - " + ex.Message);
            }
        }
    }
}
