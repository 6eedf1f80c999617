/*
 * Code-behind for the daily request view, which only loads its XAML.
 */
using System.Windows.Controls;

namespace JALLETO.App.Views
{
    public partial class DailyRequestView : UserControl
    {
        public DailyRequestView()
        {
            InitializeComponent();
        }
    }
}
