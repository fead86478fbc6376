/*
 * Adds an opt-in scale animation to buttons through two XAML attached properties. Setting Enabled
 * to true hooks pointer and focus events that scale the button's composition visual up on hover,
 * down on press, and back to 1 on exit, release or focus loss, with Kind choosing the amounts. An
 * animation is skipped when the button is unloaded or disabled, when the launcher settings turn
 * visual effects off, or when system animations are off.
 */
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Hosting;
using System;
using System.Numerics;
using Windows.UI.ViewManagement;

namespace EVVETEC.Launcher.WinUI;

public static class ButtonMotion
{
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(ButtonMotion),
            new PropertyMetadata(false, Changed));
    /// <summary>
    /// Kind has no change callback; it is read on each pointer event, so a new value applies from
    /// the next event.
    /// </summary>
    public static readonly DependencyProperty KindProperty =
        DependencyProperty.RegisterAttached("Kind", typeof(string), typeof(ButtonMotion),
            new PropertyMetadata("Secondary"));

    public static bool GetEnabled(DependencyObject obj) => (bool)obj.GetValue(EnabledProperty);
    public static void SetEnabled(DependencyObject obj, bool value) => obj.SetValue(EnabledProperty, value);
    public static string GetKind(DependencyObject obj) => (string)obj.GetValue(KindProperty);
    public static void SetKind(DependencyObject obj, string value) => obj.SetValue(KindProperty, value);

    private static void Changed(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        // Handlers are attached only for a ButtonBase when the new value is true.
        if (sender is not ButtonBase button || args.NewValue is not true)
        {
            return;
        }
        // Hover scale by Kind: for example, Primary's 1.025 makes a 200-pixel-wide button 205
        // pixels wide; unrecognised kinds use 1.01.
        button.PointerEntered += (_, _) => Animate(button, GetKind(button) switch
        {
            "Primary" => 1.025f,
            "Cinema" => 1.02f,
            "Navigation" => 1.012f,
            _ => 1.01f
        }, milliseconds: 160);
        button.PointerExited += (_, _) => Animate(button, 1f, milliseconds: 190);
        button.PointerPressed += (_, _) => Animate(button, GetKind(button) == "Primary" ? 0.97f : 0.98f, milliseconds: 85);
        button.PointerReleased += (_, _) => Animate(button, 1f, milliseconds: 160);
        button.LostFocus += (_, _) => Animate(button, 1f, milliseconds: 130);
    }

    private static void Animate(ButtonBase button, float scale, int milliseconds)
    {
        if (!button.IsLoaded || !button.IsEnabled ||
            App.Services?.Settings.Value.VisualEffects == false ||
            !new UISettings().AnimationsEnabled)
        {
            return;
        }
        var visual = ElementCompositionPreview.GetElementVisual(button);
        // The center is recomputed from the current size each time so the button scales around its
        // middle instead of its top-left corner.
        visual.CenterPoint = new Vector3((float)button.ActualWidth / 2f, (float)button.ActualHeight / 2f, 0f);
        var animation = visual.Compositor.CreateVector3KeyFrameAnimation();
        animation.Duration = TimeSpan.FromMilliseconds(milliseconds);
        // Only the final keyframe is given, so the animation starts from the visual's current
        // scale and an interrupted animation continues smoothly.
        animation.InsertKeyFrame(1f, new Vector3(scale, scale, 1f), visual.Compositor.CreateCubicBezierEasingFunction(new Vector2(0.20f, 0f), new Vector2(0f, 1f)));
        visual.StartAnimation("Scale", animation);
    }
}
