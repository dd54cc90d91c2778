/*
 * Reads and writes delimited text with a configurable column separator, quote character and line
 * endings. The core reader is a lazy iterator that pulls one character at a time from a TextReader
 * and yields each row as a string array once its end is seen. The string overloads wrap it in a
 * StringReader and collect all rows, and the short overloads fix the quote to '"' and the line
 * endings to '\n' and '\r'. Writing quotes only the values that contain the separator, the quote
 * or the line delimiter, and doubles any quote inside them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace RALRAREX.Common {
    public static class CSVFormat {
        //
        // CSVフォーマットの解析
        //
        // https://ja.wikipedia.org/wiki/CSV
        //

        /// TextReaderから連続した行を切り出す(非バッファ)
        public static IEnumerable<string[]> Parse(TextReader reader, char columnDelimiter, char columnQuotation, char lineDelimiter1, char lineDelimiter2) {
            // Both buffers are reused for every value and row, and each is cleared after its
            // content is copied out, so yielded arrays never share storage.
            var valueBuffer = new StringBuilder();
            var values = new List<string>();

            var codeQuote = columnQuotation;
            var codeEOC = columnDelimiter;
            var codeEOL1 = lineDelimiter1;
            var codeEOL2 = lineDelimiter2;

            // Each pass reads one value. The loop ends only at end of input with no pending
            // values, or by an exception.
            while(true) {
                int c;

                // 次の値をなめる
                if((c = reader.Read()) == codeQuote) {
                    //
                    // エスケープ開始
                    // エスケープが終わるまでひたすら突っ込む
                    for(;;) {
                        // End of input inside quotes is an error; for example, "abc with no
                        // closing quote throws.
                        if((c = reader.Read()) < 0) {
                            throw new Exception("Invalid CSV format. Quoted value not closed properly.");
                        }
                        if(c == codeQuote) {
                            // A doubled quote stands for one literal quote and is appended, so
                            // "a""b" gives a"b. Any other character after a quote closes the value
                            // and stays in c for the delimiter check below.
                            if((c = reader.Read()) != codeQuote) break;
                        }
                        valueBuffer.Append((char)c);
                    }
                }
                else {
                    // 通常なめ
                    if(c < 0 && values.Count == 0) break;  // 空文字以外は何かしらの値がある前提
                    // Unquoted text runs up to the next column delimiter, either line delimiter or
                    // end of input. Quote characters after its first character are kept as
                    // ordinary text.
                    while(c >= 0 && c != codeEOC && c != codeEOL1 && c != codeEOL2) {  // 次のデリミタが出てくるまで通常文字列扱いで回収
                        valueBuffer.Append((char)c);
                        c = reader.Read();
                    }
                }

                // 値終了、次の値を待機
                values.Add(valueBuffer.ToString());
                valueBuffer.Clear();

                // A column delimiter starts the next value of the same row. Anything else must be
                // a line delimiter or end of input, so text after a closing quote, as in "a"b,
                // reaches the throw. Each line delimiter ends a row by itself, so \r\n yields a
                // row holding one empty string, and input ending in a, gives a and an empty
                // string.
                if(c != codeEOC) {
                    if(c >= 0 && c != codeEOL1 && c != codeEOL2) throw new Exception("Invalid CSV format. Values are not properly delimited.");
                    // 行終了
                    var r = values.ToArray();
                    values.Clear();
                    // Rows are produced as the caller enumerates, so a format error surfaces only
                    // when iteration reaches it, after the earlier rows have been delivered.
                    yield return r;
                }
            }
        }

        /// TextReaderから連続した行を切り出す(非バッファ)
        /// 縦分割セパレータは"\n"、"\r"、エスケープ文字は"\""固定
        public static IEnumerable<string[]> Parse(TextReader reader, char columnDelimiter)
            => Parse(reader, columnDelimiter, '\"', '\n', '\r');

        /// 行読み込み(Parseのラッパー)
        public static List<string[]> Parse(string str, char columnDelimiter, char columnQuotation, char lineDelimiter1, char lineDelimiter2) {
            // A null string gives null rather than an empty list, and an empty string gives an
            // empty list without running the reader.
            if(str == null) return null;

            var r = new List<string[]>();
            if(str.Length == 0) return r;

            // AddRange enumerates the iterator fully, so any format exception is thrown from this
            // call.
            r.AddRange(Parse(new StringReader(str), columnDelimiter, columnQuotation, lineDelimiter1, lineDelimiter2));

            return r;
        }

        /// 行読み込み(Parseのラッパー)
        /// 縦分割セパレータは"\n"、"\r"、エスケープ文字は"\""固定
        public static List<string[]> Parse(string str, char columnDelimiter) => Parse(str, columnDelimiter, '\"', '\n', '\r');

        //
        // CSVフォーマットの書き出し
        //

        /// 行書き込み
        public static void WriteLine(TextWriter writer, char columnDelimiter, char columnQuotation, char lineDelimiter, params string[] line) {
            // A null or empty row writes nothing, not even the line delimiter.
            if(line == null || line.Length == 0) return;

            for(var i = 0;;) {
                var s = line[i];
                // Null values and values free of the three special characters are written as they
                // are. TextWriter writes nothing for a null string, so null and empty look the
                // same in the output.
                if(s == null || (s.IndexOf(columnDelimiter) < 0 && s.IndexOf(columnQuotation) < 0 && s.IndexOf(lineDelimiter) < 0)) writer.Write(s);
                else {
                    // 書き込む文字列中に " 区切り文字 改行 などが含まれていたとき
                    writer.Write(columnQuotation);
                    // Each quote is written twice, so a"b becomes "a""b" once the surrounding
                    // quotes are added.
                    foreach(var c in s) {
                        if(c == columnQuotation) writer.Write(c);
                        writer.Write(c);
                    }
                    writer.Write(columnQuotation);
                }
                // The index test breaks before a separator would follow the last value.
                if(++i == line.Length) break;
                writer.Write(columnDelimiter);
            }
            writer.Write(lineDelimiter);
        }

        /// 値書き込み(なくてもいいけど一応)
        public static void WriteValue(TextWriter writer, char columnDelimiter, char columnQuotation, char lineDelimiter, string value) {
            if(value == null || (value.IndexOf(columnDelimiter) < 0 && value.IndexOf(columnQuotation) < 0 && value.IndexOf(lineDelimiter) < 0)) writer.Write(value);
            else {
                // 書き込む文字列中に " 区切り文字 改行 などが含まれていたとき
                writer.Write(columnQuotation);
                foreach(var c in value) {
                    if(c == columnQuotation) writer.Write(c);
                    writer.Write(c);
                }
                writer.Write(columnQuotation);
            }
        }

        /// 全体書き込み
        public static void Write(TextWriter writer, IEnumerable<string[]> lines, char columnDelimiter, char columnQuotation, char lineDelimiter) {
            foreach(var line in lines) {
                // Null and empty rows are skipped.
                if(line != null && line.Length != 0) WriteLine(writer, columnDelimiter, columnQuotation, lineDelimiter, line);
            }
        }

        /// 全体書き込み
        /// 縦分割セパレータは"\n"、エスケープ文字は"\""固定
        public static void Write(TextWriter writer, IEnumerable<string[]> lines, char columnDelimiter)
            => Write(writer, lines, columnDelimiter, '\"', '\n');
    }
}
