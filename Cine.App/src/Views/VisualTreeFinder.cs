/*
 * Searches a visual tree depth first and returns the first element of type T, checking the root
 * itself before any child.
 */
using System.Windows;
using System.Windows.Media;

namespace Cine.App.Views;

/// <summary>見た目の木をたどって部品を探す。</summary>
public static class VisualTreeFinder
{
    /// <summary>深さ優先で最初に見つかった T を返す。根そのものも含める。無ければ null。</summary>
    public static T? FindFirst<T>(DependencyObject root) where T : DependencyObject
    {
        if (root is T found) return found;
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            // Children are searched in index order, and the first match found inside a subtree
            // ends the whole search.
            if (FindFirst<T>(VisualTreeHelper.GetChild(root, i)) is { } child) return child;
        }
        return null;
    }
}
