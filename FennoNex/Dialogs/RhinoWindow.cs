/*
 * Window that opens centered, merges the shared style dictionary from this assembly, and is owned
 * by Rhino's main window.
 */
using System;
using System.Windows;
using System.Windows.Interop;

namespace FennoNex.Dialogs
{
    public class RhinoWindow : Window
    {
        public RhinoWindow()
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
           
            var dataDict = new ResourceDictionary();
            dataDict.Source = new Uri("pack://application:,,,/FennoNex;component/Resources/TrebleStyles.xaml");
            this.Resources.MergedDictionaries.Add(dataDict);

            // An owner handle keeps it above Rhino's window.
            var helper = new WindowInteropHelper(this);
            helper.Owner = Rhino.RhinoApp.MainWindowHandle();
        }
    }
}
