/*
 * Maps a ShredStage value to a WPF SolidColorBrush for data binding, creating a new brush on every
 * call; conversion runs one way only.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using DrameRo.FileShredder.Core.Engine;

namespace DrameRo.FileShredder.UI.Infrastructure
{
    public class StageToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any value that is not a ShredStage, including null, skips the switch and gets the
            // fallback brush below.
            if (value is ShredStage stage)
            {
                // Queued, any undefined enum value and the non-stage fallback all use RGB
                // 148,163,184, so these cases look the same in the UI.
                return stage switch
                {
                    ShredStage.Queued => new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                    ShredStage.Overwrite0x00 => new SolidColorBrush(Color.FromRgb(59, 130, 246)),
                    ShredStage.Overwrite0xFF => new SolidColorBrush(Color.FromRgb(245, 158, 11)),
                    ShredStage.Overwrite0xAA => new SolidColorBrush(Color.FromRgb(168, 85, 247)),
                    ShredStage.Overwrite0x55 => new SolidColorBrush(Color.FromRgb(99, 102, 241)),
                    ShredStage.RandomData => new SolidColorBrush(Color.FromRgb(16, 185, 129)),
                    ShredStage.Complete => new SolidColorBrush(Color.FromRgb(107, 114, 128)),
                    ShredStage.Error => new SolidColorBrush(Color.FromRgb(239, 68, 68)),
                    _ => new SolidColorBrush(Color.FromRgb(148, 163, 184))
                };
            }
            
            return new SolidColorBrush(Color.FromRgb(148, 163, 184));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A binding that tries to write a value back to the source throws here.
            throw new NotSupportedException();
        }
    }
}
