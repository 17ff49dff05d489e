/*
 * Parses CSV text into rows of string fields, handling double-quoted fields with doubled-quote
 * escapes. The result can be read as raw rows, as the first row taken as a header, or as one
 * dictionary per data row keyed by header names. Every property reparses the stored text from
 * scratch, and ToDictionaries parses it twice, once directly and once through Header. Rows split
 * on '\n' only, so a '\r' before it is removed by trimming, not by the row break.
 */
using POPCORN.Properties;
using System;
using System.Collections;
using System.Collections.Generic;

namespace POPCORN
{
    public class Csv
    {
        private string csv;
        private bool HeaderExisted;
        private bool Triming;

        public Csv(string csvString, bool headerExisted = true, bool triming = true)
        {
            csv = csvString;
            HeaderExisted = headerExisted;
            Triming = triming;
        }

        public List<List<string>> ToList
        {
            get
            {
                // Dropping leading and trailing CR/LF keeps a final newline from producing an
                // extra empty row; the field keeps the trimmed text for later reads.
                csv = csv.Trim(new char[] { '\r', '\n' });
                ArrayList rowList = new ArrayList();
                ArrayList itemList = new ArrayList();

                int end = csv.Length;
                int markerStart = 0;
                int markerEnd = 0;
                string item = string.Empty;

                // Each pass reads one field starting at markerStart and leaves markerEnd on the
                // comma, newline or end that closes it. Empty input still yields one row with one
                // empty field, and a trailing comma yields a final empty field.
                while (true)
                {
                    if (markerStart < end && (csv[markerStart] == ' ' || csv[markerStart] == '\t'))
                    {
                        markerStart++; // 先頭の空白はスキップ
                        continue;
                    }

                    if (markerStart < end && csv[markerStart] == '"')
                    {
                        // 囲い文字あり
                        // 終わりの囲い文字の位置をインデックスで特定
                        markerEnd = markerStart;
                        // For "a""b" the search finds a quote at 2, sees another at 3, skips it,
                        // and stops at 5, so the field becomes a"b. No closing quote throws
                        // ApplicationException with the resource message.
                        while (true)
                        {
                            markerEnd = csv.IndexOf('"', markerEnd + 1);
                            if (markerEnd < 0)
                            {
                                //囲い文字が無い場合の例外
                                throw new ApplicationException(Properties.Resources.CommonApplicationError);
                            }
                            else if (markerEnd + 1 != end && csv[markerEnd + 1] == '"')
                            {
                                // 囲い文字2つはスキップ
                                markerEnd++;
                            }
                            else
                            {
                                break; // 終了
                            }
                        }
                        item = csv.Substring(markerStart, markerEnd - markerStart + 1);
                        // 囲い文字をはずす
                        item = item.Substring(1, item.Length - 2).Replace("\"\"", "\"");
                        // Text between the closing quote and the delimiter is discarded, so
                        // "ab"x,c yields ab.
                        markerEnd++;
                        while (markerEnd < end && csv[markerEnd] != ',' && csv[markerEnd] != '\n')
                        {
                            // 終わりの囲い文字から、カンマか改行までに空白があればスキップ
                            markerEnd++;
                        }
                    }
                    else
                    {
                        // 囲い文字なし
                        // カンマまたは改行の位置をインデックスで特定
                        markerEnd = markerStart;
                        while (markerEnd < end && csv[markerEnd] != ',' && csv[markerEnd] != '\n')
                        {
                            markerEnd++;
                        }
                        item = csv.Substring(markerStart, markerEnd - markerStart);
                        // 後ろの空白が含まれていたら、後ろの空白をはずす
                        item = item.TrimEnd();
                    }
                    // アイテムを追加
                    itemList.Add(item);

                    if (markerEnd >= end || csv[markerEnd] == '\n')
                    {
                        // 最後のアイテムか、アイテムの終わりが改行だったら行追加
                        itemList.TrimToSize();
                        rowList.Add(itemList);
                        itemList = new ArrayList(itemList.Count);

                        if (markerEnd >= end)
                        {
                            break; // 終了
                        }
                    }
                    markerStart = markerEnd + 1; // 次の位置へ移動
                }

                rowList.TrimToSize();
                List<List<string>> dataList = new List<List<string>>();
                List<string> itemlist = new List<string>();
                foreach (ArrayList list in rowList)
                {
                    itemlist = new List<string>();
                    foreach (string s in list)
                        itemlist.Add(Triming ? s.Trim() : s);
                    dataList.Add(itemlist);
                }
                return dataList;
            }
        }

        public List<string> Header
        {
            get
            {
                // Safe to index 0 because ToList always returns at least one row unless it throws.
                return ToList[0];
            }
        }

        public bool IsEmpty
        {
            get
            {
                // True when the text parses to at most one row, that is, only a header or empty
                // text.
                return ToDictionaries.Count == 0;
            }
        }

        public static bool NoHasPhpError(string csvString)
        {
            // Only checks whether the first character is a double quote; a null argument throws
            // NullReferenceException.
            return csvString.StartsWith("\"");
        }

        public List<Dictionary<string, string>> ToDictionaries
        {
            get
            {
                var rows = ToList;
                var header = Header;
                var dictionaries = new List<Dictionary<string, string>>();
                // Starting at 1 skips the header row. Each data row needs at least as many fields
                // as the header or indexing throws ArgumentOutOfRangeException; extra fields are
                // ignored, and a repeated header name keeps the later column's value.
                for (int i = 1; i < rows.Count; i++)
                {
                    var dic = new Dictionary<string, string>();
                    for (int j = 0; j < header.Count; j++)
                    {
                        dic[header[j]] = rows[i][j];
                    }
                    dictionaries.Add(dic);
                }

                return dictionaries;
            }
        }
    }
}
