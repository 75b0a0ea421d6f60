/*
 * Defines two WPF attached properties that any element can carry: a bool IsBlinking that defaults
 * to false and a double SyncOpacity that defaults to 1.0. Each has the static Get/Set pair that
 * XAML and styles use.
 */
using System.Windows;

namespace MiteZo;

public static class ControlExtensions
{
    public static readonly DependencyProperty IsBlinkingProperty =
        DependencyProperty.RegisterAttached("IsBlinking", typeof(bool), typeof(ControlExtensions), new PropertyMetadata(false));

    public static void SetIsBlinking(DependencyObject element, bool value)
    {
        element.SetValue(IsBlinkingProperty, value);
    }

    public static bool GetIsBlinking(DependencyObject element)
    {
        // The cast assumes the stored value is a bool. The registered type makes SetValue reject
        // values of other types.
        return (bool)element.GetValue(IsBlinkingProperty);
    }

    /// <summary>
    /// Defaults to 1.0, so an element that never sets it reads as fully opaque.
    /// </summary>
    public static readonly DependencyProperty SyncOpacityProperty =
        DependencyProperty.RegisterAttached("SyncOpacity", typeof(double), typeof(ControlExtensions), new PropertyMetadata(1.0));

    public static void SetSyncOpacity(DependencyObject element, double value)
    {
        element.SetValue(SyncOpacityProperty, value);
    }

    public static double GetSyncOpacity(DependencyObject element)
    {
        return (double)element.GetValue(SyncOpacityProperty);
    }
}
