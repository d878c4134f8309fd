namespace ToyPlayer.Models
{
    /// <summary>
    /// CSV形式の種別。
    /// </summary>
    public enum CsvFormatType
    {
        /// <summary>ペアCSV（CYCLONE SA / UFO SA）</summary>
        A10CycloneSA_UFOSA = 0,
        /// <summary>A10 PISTON SA CSVのみ</summary>
        A10PistonSA = 1,
        /// <summary>UFO_TWのみ</summary>
        UFO_TW = 2,
        /// <summary>TimeRotor</summary>
        TimeRotor = 3,
        /// <summary>Funscript形式</summary>
        Funscript = 4
    }
}
