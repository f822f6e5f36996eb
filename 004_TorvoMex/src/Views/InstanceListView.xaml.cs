/*
 * Code-behind with no logic of its own: the constructor only loads the XAML layout.
 */
using TorvoMex.Interfaces;
using TorvoMex.Model;
using TorvoMex.ViewModel;
using System;
using System.Windows;
using System.Windows.Controls;

namespace TorvoMex.Views
{
    /// <summary>
    /// Interaction logic for InstanceListView.xaml
    /// </summary>
    public partial class InstanceListView : UserControl
    {
        public InstanceListView()
        {
            try
            {
                InitializeComponent();
            } catch(Exception ex)
            {
                // Logged rather than thrown, so the control is still constructed.
                MainWindow.PrintText("InstanceListView :: Constructor :: Error Message - " + ex.Message);
            }
        }
    }
}
