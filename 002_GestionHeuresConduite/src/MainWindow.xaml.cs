using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using GestionHeuresConduite.ViewModels;
using GestionHeuresConduite.Views;

namespace GestionHeuresConduite;

/// <summary>
/// Fenêtre principale de l'application de gestion des heures de conduite
/// </summary>
public partial class MainWindow : Window
{
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    private const int DWMWA_CAPTION_COLOR = 35;

    public MainWindow()
    {
        InitializeComponent();
        // The view model is set before Loaded so bindings resolve on first layout.
        DataContext = new MainViewModel();

        // Appliquer le thème sombre à la barre de titre
        Loaded += MainWindow_Loaded;
    }

    private void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        // The handle is only valid once the window is loaded, which is why this runs in the Loaded
        // handler and not the constructor.
        if (hwnd != IntPtr.Zero)
        {
            // Activer le mode sombre pour la barre de titre
            int useDarkMode = 1;
            // Dark mode is requested first; the caption colour below then overrides the bar tint
            // where the attribute is honoured.
            DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref useDarkMode, sizeof(int));

            // Définir la couleur de la barre de titre (gris très foncé)
            int captionColor = 0x0F0F0F; // Couleur personnalisée #0F0F0F
            // The value is read as a COLORREF, laid out 0x00BBGGRR; this one has equal channels so
            // byte order does not change the grey.
            DwmSetWindowAttribute(hwnd, DWMWA_CAPTION_COLOR, ref captionColor, sizeof(int));
        }
    }
}
