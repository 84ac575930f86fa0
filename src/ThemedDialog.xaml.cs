using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace SWGLauncher;

/// <summary>
/// The launcher's stand-in for a Windows message box: a card with no native title bar,
/// just a glowing pictogram and one or two buttons. A plain <see cref="Window"/> (not a
/// <c>MessageBox</c>) so it shares the launcher's custom chrome and fonts.
/// </summary>
public partial class ThemedDialog : Window
{
    /// <summary>
    /// Only the static Show and Ask build a dialog, so every instance gets its text, kind and
    /// placement before it is shown.
    /// </summary>
    private ThemedDialog()
    {
        InitializeComponent();
        // Escape = Cancel / No (a one-button dialog already answers on Enter).
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                // Setting DialogResult closes the modal window, and Ask reads false as the cancel
                // answer.
                DialogResult = false;
                e.Handled = true;
            }
        };
    }

    /// <summary>Pops a one-button info dialog over the launcher, the way <c>MessageBox.Show</c> was used.</summary>
    public static void Show(Window? owner, string message, string title, DialogKind kind = DialogKind.Info)
        => Ask(owner, message, title, kind, "OK", null);

    /// <summary>
    /// Pops the dialog over the launcher and waits for an answer: the button text can be
    /// overridden (Yes / No) and <paramref name="secondaryText"/> adds the retreating
    /// second button. Returns true for the primary button, false for the secondary one
    /// and for Escape / closing the window.
    /// </summary>
    public static bool Ask(Window? owner, string message, string title, DialogKind kind,
        string primaryText, string? secondaryText)
    {
        var dialog = new ThemedDialog();
        dialog.TitleText.Text = title;
        dialog.MessageText.Text = message;
        dialog.PrimaryButton.Content = primaryText;
        if (secondaryText is not null)
        {
            dialog.SecondaryButton.Content = secondaryText;
            dialog.SecondaryButton.Visibility = Visibility.Visible;
        }
        dialog.ApplyKind(kind);
        dialog.PlaceOver(owner);
        // Focus the primary button so Enter answers it without a click.
        dialog.Loaded += (_, _) => dialog.PrimaryButton.Focus();
        // ShowDialog returns null when the window is closed without a result, so only an explicit
        // true counts as the primary answer.
        return dialog.ShowDialog() == true;
    }

    /// <summary>Error dialogs take the red treatment so a failure reads as one at a glance.</summary>
    private void ApplyKind(DialogKind kind)
    {
        IconGlyph.Text = kind switch
        {
            DialogKind.Error => "\uE711", // Cancel
            DialogKind.Warning => "\uE7BA", // Warning
            DialogKind.Question => "\uE9CE", // Unknown
            _ => "\uE946", // Info
        };
        if (kind != DialogKind.Error)
        {
            return;
        }
        // Only error dialogs swap colours, and the other kinds keep the green from the XAML. The
        // halo keeps the XAML's 0x55 alpha so the glow matches.
        var red = (Color)ColorConverter.ConvertFromString("#FFE26D5A");
        IconDisc.Fill = new SolidColorBrush(red);
        IconHalo.Fill = new RadialGradientBrush(
            Color.FromArgb(0x55, red.R, red.G, red.B), Colors.Transparent);
        // A new effect instance replaces the XAML one rather than changing its colour in place.
        Card.Effect = new System.Windows.Media.Effects.DropShadowEffect
        {
            Color = red,
            BlurRadius = 40,
            ShadowDepth = 0,
            Opacity = 0.2
        };
    }

    /// <summary>
    /// Sizes the scrim over the owner window and centres the card on it, so the dialog
    /// dims and covers the whole launcher. Only when the owner is showing in its normal
    /// state; otherwise the dialog centres on the screen instead.
    /// </summary>
    private void PlaceOver(Window? owner)
    {
        if (owner is not null && owner.IsVisible && owner.WindowState == WindowState.Normal)
        {
            Owner = owner;
            // Manual placement with the owner's exact bounds lets the scrim cover the launcher
            // edge to edge. The 12px clip rounds the scrim's corners.
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = owner.Left;
            Top = owner.Top;
            Width = owner.ActualWidth;
            Height = owner.ActualHeight;
            Backdrop.Clip = new RectangleGeometry(new Rect(0, 0, Width, Height), 12, 12);
        }
        else
        {
            // A minimised or maximised owner's Left, Top and size don't describe what is on
            // screen, so the dialog sizes to its card instead.
            if (owner is not null && owner.IsVisible)
            {
                Owner = owner;
            }
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Backdrop.Background = Brushes.Transparent; // each dialog stands on its own
        }
    }

    private void Primary_Click(object sender, RoutedEventArgs e) => DialogResult = true;

    private void Secondary_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}

/// <summary>Which pictogram (and glow colour) a <see cref="ThemedDialog"/> shows.</summary>
public enum DialogKind
{
    Info,
    Question,
    Warning,
    Error,
}
