/*
 * Code-behind for a user control that only loads its XAML-defined layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace JALLETO.App.Views;

public partial class SiteAllocatorView : UserControl
{
    public SiteAllocatorView()
    {
        InitializeComponent();
    }
}
