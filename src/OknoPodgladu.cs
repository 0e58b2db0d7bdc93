using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace TrenerUstawki
{
    // Okno PODGLĄDU karty na liście: zawsze na wierzchu, nie aktywuje się
    // i przepuszcza mysz do okien pod spodem.
    public class OknoPodgladu : Window
    {
        string _klucz;

        public OknoPodgladu()
        {
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            Topmost = true;
            ShowInTaskbar = false;
            ShowActivated = false;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.WidthAndHeight;
            IsHitTestVisible = false; // NIE zabiera kliknięć — te idą do wiersza porady pod spodem
            // The handle first exists at SourceInitialized, so the styles are applied before the
            // window is first shown.
            SourceInitialized += (s, e) => UstawStyl(new WindowInteropHelper(this).Handle);
        }

        // Otwórz/odśwież podgląd pod wskazanym punktem; jeśli wystaje poza maxDol,
        // przesuwa się do góry.
        public void Pokaz(string klucz, Func<FrameworkElement> tresc, double x, double y, double maxDol)
        {
            // The content is rebuilt only when the key changes. Repeated calls for the same card
            // just move the window and never call tresc.
            if (klucz != _klucz)
            {
                _klucz = klucz;
                Content = Styl.Ramka(tresc(), new Thickness(10, 8, 10, 9));
            }

            if (!IsVisible) Show();
            // Layout is forced after Show so ActualHeight matches the current content; before the
            // first show it is 0.
            UpdateLayout();
            double h = ActualHeight;
            // Example: y=900, h=200, maxDol=1000 gives y=800. Math.Max pins it at 0 when the
            // content is taller than maxDol.
            if (y + h > maxDol) y = Math.Max(0, maxDol - h); // dolna część nie może wystawać poza dół

            // The half-pixel tolerance skips moving the window when repeated mouse positions round
            // to the same spot.
            if (Math.Abs(Left - x) > 0.5) Left = x;
            if (Math.Abs(Top - y) > 0.5) Top = y;
            Topmost = true;
        }

        public void Schowaj()
        {
            if (IsVisible) Hide();
        }

        // GWL_EXSTYLE: WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE
        [DllImport("user32.dll")] static extern int GetWindowLong(IntPtr hWnd, int idx);
        [DllImport("user32.dll")] static extern int SetWindowLong(IntPtr hWnd, int idx, int val);
        /// <summary>
        /// IsHitTestVisible only affects WPF's own hit testing. These extended styles make Windows
        /// pass clicks through to the window underneath, keep the window out of Alt+Tab and stop it
        /// taking focus. They are ORed into the current value so the styles WPF already set stay.
        /// </summary>
        void UstawStyl(IntPtr h) => SetWindowLong(h, OknoStrzalki.GWL_EXSTYLE, GetWindowLong(h, OknoStrzalki.GWL_EXSTYLE)
            | OknoStrzalki.WS_EX_TRANSPARENT | OknoStrzalki.WS_EX_TOOLWINDOW | OknoStrzalki.WS_EX_NOACTIVATE);
    }
}
