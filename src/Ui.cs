using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CometCrashLauncher {
  /// <summary>
  /// Shared helpers for dialogs built in code, in the launcher's dark theme.
  /// </summary>
  static class Ui {
    /// <summary>
    /// Takes any string BrushConverter accepts, e.g. "#0F1626". An invalid string throws.
    /// </summary>
    public static Brush HexToBrush(string hex) { return (Brush)new BrushConverter().ConvertFromString(hex); }

    /// <summary>
    /// A fixed-size dialog centred on its owner. The caller fills it in and shows it.
    /// </summary>
    public static Window Dialog(Window owner, string title, double w, double h) {
      return new Window {
        Title = title, Width = w, Height = h, ResizeMode = ResizeMode.NoResize,
        WindowStartupLocation = WindowStartupLocation.CenterOwner,
        Background = HexToBrush("#0F1626"), Foreground = HexToBrush("#EEF4FF"), FontFamily = new FontFamily("Segoe UI"),
        Owner = owner
      };
    }

    public static TextBlock Label(string t, double size = 13, string color = "#C5D2E8") {
      return new TextBlock { Text = t, FontSize = size, Foreground = HexToBrush(color), Margin = new Thickness(0, 0, 0, 6), TextWrapping = TextWrapping.Wrap };
    }

    /// <summary>
    /// A text box in the dark theme; the bottom margin spaces it from the next field.
    /// </summary>
    public static TextBox Box(string t) {
      return new TextBox { Text = t ?? "", Background = HexToBrush("#16203A"), Foreground = HexToBrush("#EEF4FF"), BorderBrush = HexToBrush("#33466B"), CaretBrush = HexToBrush("#EEF4FF"), Padding = new Thickness(4, 3, 4, 3), Margin = new Thickness(0, 0, 0, 12) };
    }

    /// <summary>
    /// The left margin spaces buttons placed side by side in a row.
    /// </summary>
    public static Button Btn(string t) {
      return new Button { Content = t, MinWidth = 110, Margin = new Thickness(8, 0, 0, 0), HorizontalContentAlignment = HorizontalAlignment.Center };
    }
  }
}
