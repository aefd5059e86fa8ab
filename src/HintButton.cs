/*
 * A "?" help button whose Text is copied into its tooltip by the dependency property's change
 * callback, so bindings and direct sets both update it; the empty default runs no callback.
 */
using System.Windows;
using System.Windows.Controls;

namespace PelsaTo.App;

/// <summary>A small "?" button whose tooltip shows <see cref="Text"/>.</summary>
public class HintButton : Button
{
    public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
        nameof(Text), typeof(string), typeof(HintButton),
        new PropertyMetadata("", (d, e) => ((HintButton)d).ToolTip = e.NewValue));

    public HintButton()
    {
        Content = "?";
        Padding = new Thickness(5, 0, 5, 0);
        Margin = new Thickness(4, 0, 0, 0);
        VerticalAlignment = VerticalAlignment.Center;
        // Not focusable, so a click leaves keyboard focus where it was.
        Focusable = false;
    }

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }
}
