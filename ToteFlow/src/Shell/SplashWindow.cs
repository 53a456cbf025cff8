using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ToteFlow.Shell;

/// <summary>The start-up card: what ToteFlow is doing and how far it has got.</summary>
public sealed class SplashWindow : Window
{
    private readonly TextBlock status;
    private readonly ProgressBar bar;

    public SplashWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = true;
        Topmost = true;
        Title = "ToteFlow";
        Width = 440;
        Height = 230;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        status = new TextBlock { Text = "Starting…", Foreground = (Brush)FindResource("Muted"), FontSize = 14, Margin = new Thickness(0, 28, 0, 10) };
        bar = new ProgressBar
        {
            Height = 6, Maximum = 1, BorderThickness = new Thickness(0),
            Background = (Brush)FindResource("PanelAlt"), Foreground = (Brush)FindResource("GoldenOchre"),
        };
        var panel = new StackPanel { Margin = new Thickness(32) };
        panel.Children.Add(new TextBlock { Text = "ToteFlow", FontSize = 34, FontWeight = FontWeights.Bold, Foreground = (Brush)FindResource("Cream") });
        panel.Children.Add(new TextBlock { Text = "Race night tote", FontSize = 15, Foreground = (Brush)FindResource("Verdigris") });
        panel.Children.Add(status);
        panel.Children.Add(bar);
        Content = new Border
        {
            Background = (Brush)FindResource("Panel"), BorderBrush = (Brush)FindResource("Sapphire"),
            BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(16), Child = panel,
        };
    }

    /// <summary>Shows what start-up is doing now and moves the bar to that fraction (0 to 1).</summary>
    public void Step(string text, double fraction)
    {
        status.Text = text;
        bar.BeginAnimation(RangeBase.ValueProperty, new DoubleAnimation(Math.Clamp(fraction, 0, 1), TimeSpan.FromMilliseconds(200)));
    }

    public void FadeAndClose()
    {
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(300));
        fade.Completed += (_, _) => Close();
        BeginAnimation(OpacityProperty, fade);
    }
}
