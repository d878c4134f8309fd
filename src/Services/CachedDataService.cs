/*
 * Plain data types for cached playback data: CsvCommand holds one parsed row as a time and its
 * values, CsvCache holds four source paths with per-key command lists and formats, and
 * FunscriptData with FunscriptAction mirrors a funscript file's fields.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using ToyPlayer.Models;

namespace ToyPlayer.Services;

/// <summary>
/// CSVの1行分のコマンド
/// </summary>
public class CsvCommand
{
    public double Time { get; set; }
    public double[] Values { get; set; } = Array.Empty<double>();
}

/// <summary>
/// CSV / Funscript キャッシュデータモデル
/// </summary>
[Serializable]
public class CsvCache
{
    public string CsvPath1 { get; set; } = "";
    public string CsvPath2 { get; set; } = "";
    public string CsvPath3 { get; set; } = "";
    public string CsvPath4 { get; set; } = "";
    public DateTime LastModified { get; set; }
    public Dictionary<int, List<CsvCommand>> Data { get; set; } = new Dictionary<int, List<CsvCommand>>();
    public Dictionary<int, CsvFormatType> Formats { get; set; } = new Dictionary<int, CsvFormatType>();

    public bool IsValid(string csvPath1, string csvPath2, string csvPath3, string csvPath4)
    {
        // The cache matches only when all four stored paths equal the given ones by exact,
        // case-sensitive string comparison; LastModified, Data and Formats play no part in the
        // check.
        return CsvPath1 == csvPath1 && CsvPath2 == csvPath2 && CsvPath3 == csvPath3 && CsvPath4 == csvPath4;
    }
}

/// <summary>
/// funscript 生データ保存用の軽量クラス
/// </summary>
public class FunscriptData
{
    public string version { get; set; } = "1.0";
    public List<FunscriptAction> actions { get; set; } = new List<FunscriptAction>();
    public int range { get; set; } = 90;
    public bool inverted { get; set; } = false;
}

public class FunscriptAction
{
    public int pos { get; set; }
    public int at { get; set; }
}
