/*
 * Maps a CsvFormatType value to a display label for WPF bindings, with a fallback unknown label
 * for null or any non-CsvFormatType value.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using ToyPlayer.Models;

namespace ToyPlayer
{
    /// <summary>
    /// CsvFormatTypeを表示用文字列に変換するコンバーター
    /// </summary>
    public class CsvFormatToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is CsvFormatType format)
            {
                // The discard arm catches numeric values cast to CsvFormatType that match none of
                // the named members.
                return format switch
                {
                    CsvFormatType.A10CycloneSA_UFOSA => "A10サイクロンSA、U.F.O. SA",
                    CsvFormatType.A10PistonSA => "A10ピストンSA",
                    CsvFormatType.UFO_TW => "U.F.O. TW",
                    CsvFormatType.TimeRotor => "タイムローター",
                    CsvFormatType.Funscript => "Funscript",
                    _ => "不明"
                };
            }
            return "不明";
        }

        /// <summary>
        /// Converting back always throws, so any binding that uses this converter must stay
        /// one-way.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
