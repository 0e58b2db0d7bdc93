/*
 * Splash window that fades in, plays a short entrance sequence and closes itself. Its layers are
 * stacked in one Grid and positioned by top margins: a glow behind a shield logo, a title, a
 * version line, and a progress track. Everything starts hidden or small, and the Loaded handler
 * runs one timeline: the window fades in over 0–0.4 s, the logo grows from 0.2 s, the glow pulses
 * from 0.6 s, the texts appear at 1 s and 1.5 s, the bar fills from 0.8 s, and a fade-out starting
 * at 4.5 s closes the window at about 5 s. A left click closes it earlier.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace TrenerUstawki
{
    // Okno powitalne: logo, animacje wchodzenia, zanikanie.
    public class OknoPowitania : Window
    {
        public OknoPowitania()
        {
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            Topmost = true;
            ShowInTaskbar = false;
            ResizeMode = ResizeMode.NoResize;
            Width = 460;
            Height = 330;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // The window starts fully transparent, so it only becomes visible through the fade-in
            // started in Loaded.
            Opacity = 0;

            // Children overlap on purpose. Top margins of 4, 40, 190, 232 and 264 place them, and
            // the glow, added first, draws behind the logo.
            var siatka = new Grid { Width = 420, Height = 290 };

            // poświata za logiem
            var poswiata = new Ellipse
            {
                Width = 210, Height = 210,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 4, 0, 0),
                Fill = new RadialGradientBrush(
                    Color.FromArgb(150, 0xe8, 0xc0, 0x4a),
                    Color.FromArgb(0, 0xe8, 0xc0, 0x4a)),
                Opacity = 0
            };
            siatka.Children.Add(poswiata);

            // logo — tarcza
            var logo = new Grid
            {
                Width = 120, Height = 136,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 40, 0, 0),
                RenderTransformOrigin = new Point(0.5, 0.5)
            };
            // The logo starts at 40% size around its centre, because of RenderTransformOrigin, and
            // is scaled to 1 in Loaded.
            var skala = new ScaleTransform(0.4, 0.4);
            logo.RenderTransform = skala;

            // Shield outline sized 120 by 136 to match the logo Grid. It is reused for both the
            // outer and the inner layer.
            var ksztalt = Geometry.Parse("M14,0 L106,0 Q120,0 120,14 L120,62 Q120,104 60,136 Q0,104 0,62 L0,14 Q0,0 14,0 Z");
            var zloty = new LinearGradientBrush(
                Color.FromRgb(0xff, 0xde, 0x78), Color.FromRgb(0xc8, 0x8c, 0x28), 90);
            var ciemny = new LinearGradientBrush(
                Color.FromRgb(0x2e, 0x20, 0x52), Color.FromRgb(0x16, 0x10, 0x28), 90);
            logo.Children.Add(new Path  {
                Data = ksztalt, Fill = zloty, Stretch = Stretch.Fill,
                Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 18, ShadowDepth = 4, Opacity = 0.8 }
            });
            // The same outline inset by 7 (9 at the bottom) and stretched into the smaller box,
            // leaving a gold rim of the outer shape around the dark fill.
            logo.Children.Add(new Path
            {
                Data = ksztalt, Fill = ciemny, Stretch = Stretch.Fill,
                Margin = new Thickness(7, 7, 7, 9)
            });
            // "literka T" w środku
            logo.Children.Add(new Path
            {
                Data = Geometry.Parse("M10,18 L110,18 L104,38 L76,38 L74,96 L84,110 L36,110 L46,96 L44,38 L16,38 Z"),
                Fill = new LinearGradientBrush(Color.FromRgb(0xff, 0xe6, 0x82), Color.FromRgb(0xe1, 0x96, 0x28), 90),
                Stretch = Stretch.None,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 6, 0, 0)
            });
            siatka.Children.Add(logo);

            // tytuł
            var napis = new TextBlock
            {
                Text = "TRENER USTAWKI", FontFamily = Styl.Tytulowa,
                FontWeight = FontWeights.Bold, FontSize = 30,
                Foreground = Styl.Zloty, HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 190, 0, 0),
                Opacity = 0,
                Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 10, ShadowDepth = 2, Opacity = 0.9 }
            };
            siatka.Children.Add(napis);

            // The version text is appended after the translated prefix.
            var podpis = new TextBlock
            {
                Text = J.T("Hearthstone Battlegrounds · wersja ", "Hearthstone Battlegrounds · version ") + Aktualizacje.MojaWersja, FontFamily = Styl.Tekstowa,
                FontSize = 13, Foreground = Styl.Szary,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 232, 0, 0),
                Opacity = 0
            };
            siatka.Children.Add(podpis);

            // pasek postępu (animowany)
            var torPaska = new Border
            {
                Width = 220, Height = 4, CornerRadius = new CornerRadius(2),
                Background = Styl.TloKafelka, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 264, 0, 0)
            };
            // Starts at width 0 and is aligned left inside the 220-wide track, so animating Width
            // up to 220 fills it from the left.
            var pasek = new Border
            {
                Width = 0, Height = 4, CornerRadius = new CornerRadius(2),
                HorizontalAlignment = HorizontalAlignment.Left,
                Background = new LinearGradientBrush(
                    Color.FromRgb(201, 154, 46), Color.FromRgb(255, 222, 120), 0)
            };
            torPaska.Child = pasek;
            siatka.Children.Add(torPaska);

            // The 420 by 290 grid plus 12 on each side is 444 by 314, inside the 460 by 330
            // window.
            Content = Styl.Ramka(siatka, new Thickness(12));

            // kliknięcie zamyka okno powitalne
            MouseLeftButtonDown += (s, e) => Close();

            // --- animacje wejścia ---
            Loaded += delegate
            {
                // Parameters are from, to, start delay and duration, in seconds, with a cubic
                // ease-out.
                Func<double, double, double, double, DoubleAnimation> mk = (od, doW, start, czas) => new DoubleAnimation(
                    od, doW, TimeSpan.FromSeconds(czas))
                {
                    BeginTime = TimeSpan.FromSeconds(start),
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                };
                BeginAnimation(OpacityProperty, mk(0, 1, 0, 0.4));
                // X and Y get identical animations so the logo scales uniformly. BackEase with
                // amplitude 0.5 overshoots slightly past 1 before settling.
                skala.BeginAnimation(ScaleTransform.ScaleXProperty,
                    new DoubleAnimation(0.4, 1, TimeSpan.FromSeconds(0.9))
                    {
                        BeginTime = TimeSpan.FromSeconds(0.2),
                        EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.5 }
                    });
                skala.BeginAnimation(ScaleTransform.ScaleYProperty,
                    new DoubleAnimation(0.4, 1, TimeSpan.FromSeconds(0.9))
                    {
                        BeginTime = TimeSpan.FromSeconds(0.2),
                        EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.5 }
                    });
                // With AutoReverse, each of the 2 iterations goes 0.35 → 1 → 0.35 over 2.2 s, so
                // the glow pulses from 0.6 s to 5.0 s, matching the end of the fade-out.
                var oddycha = new DoubleAnimation(0.35, 1, TimeSpan.FromSeconds(1.1))
                {
                    BeginTime = TimeSpan.FromSeconds(0.6),
                    AutoReverse = true,
                    RepeatBehavior = new RepeatBehavior(2)
                };
                poswiata.BeginAnimation(OpacityProperty, oddycha);
                // Title and version line appear half a second apart.
                napis.BeginAnimation(OpacityProperty, mk(0, 1, 1, 0.8));
                podpis.BeginAnimation(OpacityProperty, mk(0, 1, 1.5, 0.8));
                // pasek rośnie przez cały czas powitania
                pasek.BeginAnimation(WidthProperty, new DoubleAnimation(0, 220, TimeSpan.FromSeconds(3.6))
                {
                    BeginTime = TimeSpan.FromSeconds(0.8)
                });
                // Fades from 1 to 0 between 4.5 s and 5.0 s.
                var zanikanie = mk(1, 0, 4.5, 0.5);
                // The window closes only after the fade-out has finished.
                zanikanie.Completed += delegate { Close(); };
                // Compose keeps the fade-in clock running and adds this one after it. A replacing
                // call would stop the fade-in at once.
                BeginAnimation(OpacityProperty, zanikanie, HandoffBehavior.Compose);
            };
        }
    }
}
