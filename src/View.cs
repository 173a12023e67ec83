/*
 * Base class for windows built from embedded XAML. The constructor loads the window through
 * Program.Window and keeps the shared Api, and the short helpers find named elements by casting
 * FindName results.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Aldalix
{
    internal abstract class View
    {
        internal readonly Window W;
        protected readonly Api api;

        internal View(Api a, string name)
        {
            api = a;
            W = Program.Window(name);
        }

        /// <summary>
        /// The cast is unchecked: a name that isn't found gives null, and an element of another
        /// type throws InvalidCastException.
        /// </summary>
        internal T V<T>(string name) where T : FrameworkElement
        {
            return (T)W.FindName(name);
        }

        internal Button B(string name) { return V<Button>(name); }
        internal TextBox F(string name) { return V<TextBox>(name); }
        internal TextBlock T(string name) { return V<TextBlock>(name); }

        internal void Show(string name, bool visible)
        {
            // Collapsed, not Hidden, so the element also gives up its layout space.
            V<FrameworkElement>(name).Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        internal static Brush Color(string text)
        {
            return (Brush)new BrushConverter().ConvertFromString(text);
        }

        protected void Notice(string text)
        {
            Program.Inform(W, text);
        }
    }
}
