/*
 * Holds the launcher's shared colors, brushes and serif font as static values, so every view draws
 * from one palette.
 */
using Avalonia;
using Avalonia.Media;

namespace HPEngine.Launcher
{
   internal static class Theme
   {
      /// <summary>
      /// Parses a hex color and wraps it in a solid brush at opacity a, fully opaque by default.
      /// </summary>
      private static SolidColorBrush B(string hex, double a = 1.0)
      {
         return new SolidColorBrush(Color.Parse(hex), a);
      }

      // The raw dark-gold accent, for the gradient the Play button is drawn with.
      public static readonly Color GoldC = Color.Parse("#D9A955");

      // The raw state tints, for the play-button halo behind the icon.
      public static readonly Color GreenC = Color.Parse("#7BC47F");
      public static readonly Color AmberC = Color.Parse("#E0A54A");
      public static readonly Color RedC = Color.Parse("#E66B66");

      public static readonly IBrush Background = B("#17141A");
      public static readonly IBrush Card = B("#221E25");
      /// <summary>
      /// White at 0.08 opacity gives only a faint outline over the dark backgrounds.
      /// </summary>
      public static readonly IBrush Stroke = B("#FFFFFF", 0.08);
      /// <summary>
      /// Uses the same hex as GoldC, so edit both together.
      /// </summary>
      public static readonly IBrush Gold = B("#D9A955");
      public static readonly IBrush GoldDark = B("#BE9042");
      public static readonly IBrush GoldHover = B("#E3B766");
      public static readonly IBrush Text = B("#EEE8DF");
      public static readonly IBrush Dim = B("#A39C93");
      /// <summary>
      /// These three brushes repeat the hex values of GreenC, AmberC and RedC.
      /// </summary>
      public static readonly IBrush Green = B("#7BC47F");
      public static readonly IBrush Amber = B("#E0A54A");
      public static readonly IBrush Red = B("#E66B66");
      public static readonly IBrush OnGold = B("#291A0F");

      /// <summary>
      /// Lists fallback font names, ending with the generic serif family.
      /// </summary>
      public static readonly FontFamily Serif = new FontFamily("Georgia, Times New Roman, Liberation Serif, DejaVu Serif, serif");
   }
}
