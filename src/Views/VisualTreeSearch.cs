// Every view's code-behind calls FindAncestor unqualified.
global using static JALLETO.App.Views.VisualTreeSearch;

using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace JALLETO.App.Views;

/// <summary>Tree helpers shared by the views' code-behind.</summary>
public static class VisualTreeSearch
{
    /// <summary>
    /// The nearest <typeparamref name="T"/> at or above <paramref name="d"/>, or null. A right-click's
    /// OriginalSource may be a Run, which is not a Visual, so content elements climb the logical tree.
    /// </summary>
    public static T? FindAncestor<T>(DependencyObject? d) where T : DependencyObject
    {
        while (d is not null and not T)
            d = d is Visual or Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
        return d as T;
    }
}
