/*
 * Looks up named brushes in the running application's resources and exposes them as typed static
 * properties for indicator, status-text and general text colours, with a fresh lookup on every
 * read.
 */
using System.Windows;
using System.Windows.Media;

namespace HikariDenwa.Core.Theme
{
    /// <summary>
    /// StatusState に対応するブラシを取得するヘルパー。
    /// FindResource を使うため App.Resources に存在するキーのみ有効。
    /// </summary>
    public static class ThemeBrushes
    {
        /// <summary>
        /// FindResource throws when the key is absent, and the cast throws when the resource is not
        /// a SolidColorBrush, such as a gradient brush.
        /// </summary>
        public static SolidColorBrush Get(string key)
            => (SolidColorBrush)Application.Current.FindResource(key);

        // --- Indicator ---
        public static SolidColorBrush Idle     => Get("Brush.Status.Idle");
        public static SolidColorBrush Ringing  => Get("Brush.Status.Ringing");
        /// <summary>
        /// Talking reads the Ok indicator key rather than a key of its own, so it always shows the
        /// same colour as Ok.
        /// </summary>
        public static SolidColorBrush Talking  => Get("Brush.Status.Ok");

        // --- Text (StatusState.Ok / Warn / Error に対応) ---
        public static SolidColorBrush Ok       => Get("Brush.Status.Ok.Text");
        public static SolidColorBrush Warn     => Get("Brush.Status.Warn.Text");
        public static SolidColorBrush Error    => Get("Brush.Status.Error.Text");

        // --- ユーティリティ ---
        public static SolidColorBrush TextPrimary   => Get("Brush.Text.Primary");
        public static SolidColorBrush TextSecondary => Get("Brush.Text.Secondary");
        public static SolidColorBrush TextMuted     => Get("Brush.Text.Muted");
    }
}
