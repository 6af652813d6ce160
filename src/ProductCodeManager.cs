/*
 * Turns a hyphenated 18-character registration key into an array of 5-bit numbers, then reads the
 * purchase date, licence period and font identity from fixed positions in that array. The static
 * constructor runs once, before any member is used. It builds the character-to-value table and
 * loads the font table from a password-protected zip beside the entry assembly, so a missing or
 * unreadable data file makes every later use of the class throw TypeInitializationException.
 * DecryptRegistrationKey comes first, and its 18-element result is the productCode that GetPeriod,
 * GetFontName, GetFontShortName and GetFileName index directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Reflection;
using Ionic.Zip;

namespace FontUtility
{
    /// <summary>
    /// プロダクトコードの生成・解析手順を管理する
    /// </summary>
    public static class ProductCodeManager
    {
        /// <summary>
        /// フォント種別の文字列定数
        /// </summary>
        private static readonly string[] FONT_TYPE = { "", "PostScript", "TrueType", "TrueType(TTC)", "OpenType(PS)", "OpenType(TT)" };
        /// <summary>
        /// 対応プラットフォームの文字列定数
        /// </summary>
        private static readonly string[] PLATFORM_TYPE = { "", "Windows", "Macintosh", "Hybrid" };
        /// <summary>
        /// インストール対象の文字列定数
        /// </summary>
        private static readonly string[] TARGET_TYPE = { "", "FontFolder", "Printer", "FontFolder+Printer" };

        /// <summary>
        /// シリアルキー用のデコードテーブル
        /// </summary>
        private static readonly Dictionary<char, int> decodeValidChars;
        /// <summary>
        /// フォント種別のデコードテーブル
        /// </summary>
        private static readonly Dictionary<string, string> decodeFontType;
        /// <summary>
        /// 対応プラットフォーム種別のデコードテーブル
        /// </summary>
        private static readonly Dictionary<string, string> decodePlatformType;
        /// <summary>
        /// インストール対象種別のデコードテーブル
        /// </summary>
        private static readonly Dictionary<string, string> decodeTargetType;
        /// <summary>
        /// フォント情報定義テーブル
        /// </summary>
        private static readonly FontRecord[][] fontRecordTable;

        /// <summary>
        /// 静的初期化を行う
        /// </summary>
        static ProductCodeManager()
        {
            // Each key character maps to its index in the string below, giving values 0 to 31; the
            // lookup is case-sensitive, and a character missing from the string makes DecodeChars
            // throw KeyNotFoundException.
            decodeValidChars = new Dictionary<char, int>();
            char[] validChars = "FKG2XQLPSU47BDN95V6HTCWAZM3ER8JY".ToCharArray();
            for (int i = 0; i < validChars.Length; i++)
            {
                decodeValidChars.Add(validChars[i], i);
            }

            // The display names from FONT_TYPE, PLATFORM_TYPE and TARGET_TYPE map to one-letter
            // codes; index 0 of each array is the empty string and gets no entry.
            decodeFontType = new Dictionary<string, string>();
            decodeFontType.Add(FONT_TYPE[1], "P");
            decodeFontType.Add(FONT_TYPE[2], "T");
            decodeFontType.Add(FONT_TYPE[3], "C");
            decodeFontType.Add(FONT_TYPE[4], "O");
            decodeFontType.Add(FONT_TYPE[5], "Q");

            decodePlatformType = new Dictionary<string, string>();
            decodePlatformType.Add(PLATFORM_TYPE[1], "W");
            decodePlatformType.Add(PLATFORM_TYPE[2], "M");
            decodePlatformType.Add(PLATFORM_TYPE[3], "H");

            decodeTargetType = new Dictionary<string, string>();
            decodeTargetType.Add(TARGET_TYPE[1], "S");
            decodeTargetType.Add(TARGET_TYPE[2], "R");
            decodeTargetType.Add(TARGET_TYPE[3], "B");

            // The folder is the entry assembly's path with its last backslash-separated segment
            // removed, keeping the trailing backslash, e.g. C:\App\Installer.exe gives C:\App\.
            string fullPath = Assembly.GetEntryAssembly().Location;
            string folderPath = fullPath.Replace(fullPath.Split('\\').Last(), "");

            string pelsaliaFile = folderPath + @"fontdata\tbl_font.pelsalia";

            if (!File.Exists(pelsaliaFile))
                throw new ApplicationException("tbl_font.nisファイルが存在しません。");

            // ZipFile.Read sits outside the try, so a corrupt archive surfaces as the library's
            // own exception; failures while extracting or parsing the entry are wrapped in one
            // ApplicationException that keeps the original as its inner exception.
            using (ZipFile zip = ZipFile.Read(pelsaliaFile))
            {
                ZipEntry entry = zip["tbl_font.csv"];
                if (entry == null)
                    throw new ApplicationException("tbl_font.nisファイル内にtbl_font.csvファイルが存在しません。");
                try
                {
                    // The entry is extracted with PasswordManager.PASSWORD into memory, and the
                    // stream is rewound to 0 so the reader starts at the first byte; without the
                    // rewind ReadLine would return null at once and the table would be empty.
                    MemoryStream memoryStream = new MemoryStream();
                    entry.ExtractWithPassword(memoryStream, PasswordManager.PASSWORD);
                    memoryStream.Position = 0;
                    StreamReader streamReader = new StreamReader(memoryStream, Encoding.UTF8);
                    List<List<FontRecord>> list = new List<List<FontRecord>>();
                    string line;

                    // Each line needs at least five comma-separated columns, in order: category,
                    // font name, short name, family ID and member index; a short line or a
                    // non-numeric ID throws inside the try.
                    while ((line = streamReader.ReadLine()) != null)
                    {
                        string[] columns = line.Split(',');

                        FontRecord fontRecord = new FontRecord(columns[0], columns[1], columns[2], int.Parse(columns[3]), int.Parse(columns[4]));
                        // The outer list is padded with null slots until familyID is a valid
                        // index, so rows can arrive in any order; e.g. a first row with familyID 3
                        // yields [null, null, null, new list].
                        while (fontRecord.familyID >= list.Count)
                        {
                            list.Add(null);
                        }

                        if (list[fontRecord.familyID] == null)
                        {
                            list[fontRecord.familyID] = new List<FontRecord>();
                        }

                        List<FontRecord> familyFontList = list[fontRecord.familyID];

                        // Members are padded the same way within a family; when two rows share a
                        // family ID and member index, the first row is kept and later ones are
                        // ignored.
                        while (fontRecord.familyMember >= familyFontList.Count)
                        {
                            familyFontList.Add(null);
                        }
                        if (familyFontList[fontRecord.familyMember] == null)
                        {
                            familyFontList[fontRecord.familyMember] = fontRecord;
                        }
                    }

                    // The lists are copied into a jagged array. A family with no rows stays null,
                    // and a gap between members stays null inside its family's array.
                    fontRecordTable = new FontRecord[list.Count][];
                    for (int i = 0; i < list.Count; i++)
                    {
                        if (list[i] != null)
                        {
                            fontRecordTable[i] = list[i].ToArray();
                        }
                    }
                }
                catch (Exception exp)
                {
                    throw new ApplicationException("tbl_font.nisファイル内のtbl_font.csvファイルの読込が出来ませんでした。", exp);
                }
            }
        }

        /// <summary>
        /// インストールキーを復号し数値配列に変換する。
        /// </summary>
        /// <param name="registrationKey">シリアルキー</param>
        /// <returns>復号した数値配列</returns>
        public static int[] DecryptRegistrationKey(string registrationKey)
        {
            // Hyphens are stripped first, so any grouping works as long as 18 characters remain;
            // both the table decode and the mod-32 character codes use the reordered characters.
            char[] rawKey = TransposeRegistrationKey(registrationKey.Replace("-", "").ToCharArray());
            int[] decodeArray = DecodeChars(rawKey);
            int[] asciiArray = AsciiChars(rawKey);

            int[] result = new int[rawKey.Length];
            result[0] = decodeArray[0];
            for (int i = 1; i < result.Length; i++)
            {
                // Each value after the first is unchained using the previous character: its table
                // index minus that character's code mod 32, plus 64 so the dividend stays positive
                // before % 32. E.g. table index 5 after 'D' (68 % 32 = 4) gives (5 - 4 + 64) % 32
                // = 1.
                result[i] = (decodeArray[i] - asciiArray[i - 1] + 64) % 32;
            }

            // The last value is a checksum: the first 17 values, summed mod 32, must equal it.
            // E.g. if they add up to 70, the 18th value must be 6, or the key is rejected.
            int sum = 0;
            for (int i = 0; i < result.Length - 1; i++)
            {
                sum += result[i];
            }


            if ((sum % 32) != result[result.Length - 1])
                throw new ApplicationException("インストールキーのチェックサムが一致しません。");

            return result;
        }

        /// <summary>
        /// 転置したキーを元の順番に戻す
        /// </summary>
        /// <param name="registrationKey">シリアルキー</param>
        /// <returns>正しい順に並べ直した数値</returns>
        private static char[] TransposeRegistrationKey(char[] registrationKey)
        {
            // The key is treated as three groups of six with each group reversed, e.g. ABCDEF
            // becomes FEDCBA; applying the same step twice restores the input.
            if (registrationKey.Length != 18)
                throw new ArgumentException("入力するキーは18文字である必要があります。");

            char[] work = new char[18];
            for (int row = 0; row < 3; row++)
            {
                for (int col = 0; col < 6; col++)
                {
                    work[6 * row + col] = registrationKey[6 * row + 5 - col];
                }
            }
            return work;
        }

        /// <summary>
        /// デコードを行う
        /// </summary>
        /// <param name="code">文字列</param>
        /// <returns>デコード後の数値</returns>
        private static int[] DecodeChars(char[] code)
        {
            int[] serialNumField = new int[code.Length];
            for (int i = 0; i < serialNumField.Length; i++)
            {
                serialNumField[i] = decodeValidChars[code[i]];
            }

            return serialNumField;
        }

        /// <summary>
        /// Ascii文字列の取得を行う
        /// </summary>
        /// <param name="code">文字列</param>
        /// <returns>Ascii文字列</returns>
        private static int[] AsciiChars(char[] code)
        {
            int[] asciiArray = new int[code.Length];
            for (int i = 0; i < asciiArray.Length; i++)
            {
                // Character code mod 32, e.g. 'A' (65) gives 1 and '2' (50) gives 18;
                // DecryptRegistrationKey uses it to unchain the value at the next position.
                asciiArray[i] = code[i] % 32;
            }

            return asciiArray;
        }

        /// <summary>
        /// 使用期限（ライセンス解除日）を返す。
        /// </summary>
        /// <param name="productCode">シリアルキー</param>
        /// <returns>使用期限</returns>
        public static DateTime GetPeriod(int[] productCode)
        {
            // The purchase date comes from positions 8 to 10. A combination such as month 2 with
            // day 30 passes each range check but makes the DateTime constructor throw
            // ArgumentOutOfRangeException.
            DateTime baseTime = new DateTime(GetPurchaseYear(productCode), GetPurchaseMonth(productCode),
                        GetPurchaseDay(productCode), 0, 0, 0);

            TimeUnit unit = GetDurationTimeUnit(productCode);
            int value = GetDurationValue(productCode);
            // A duration value of 0 means no expiry and returns DateTime.MaxValue before the unit
            // is checked, so any unit is accepted in that case.
            if (value == 0)
            {
                return DateTime.MaxValue;
            }

            // Of the four values the two-bit unit can take, only HOUR (3) reaches the default
            // branch and throws.
            switch (unit)
            {
                case TimeUnit.YEAR:
                    {
                        return baseTime.AddYears(value);
                    }
                case TimeUnit.MONTH:
                    {
                        return baseTime.AddMonths(value);
                    }
                case TimeUnit.DAY:
                    {
                        return baseTime.AddDays(value);
                    }
                default:
                    {
                        throw new ApplicationException("不正な有効期限です：" + unit + "," + value);
                    }
            }
        }

        /// <summary>
        /// 使用期限（配布期限）の単位を返す
        /// </summary>
        /// <param name="productCode">シリアルキー</param>
        /// <returns>使用期限の変換単位</returns>
        private static TimeUnit GetDurationTimeUnit(int[] productCode)
        {
            // Bits 3 and 4 of position 4 select the unit; bits 0 to 2 of the same value feed the
            // duration.
            return (TimeUnit)((productCode[4] >> 3) & 3);
        }

        /// <summary>
        /// 使用期限の値を返す
        /// </summary>
        /// <param name="productCode">シリアルキー</param>
        /// <returns>使用期限の値</returns>
        private static int GetDurationValue(int[] productCode)
        {
            // Gives a duration from 0 to 63. E.g. productCode[4] = 10 (binary 01010) selects MONTH
            // (1) with low bits 2, and with productCode[5] = 3 the value is (2 << 3) | 3 = 19
            // months.
            return ((productCode[4] & 7) << 3) | productCode[5];
        }

        /// <summary>
        /// 購入年を返す
        /// </summary>
        /// <param name="productCode">シリアルキー</param>
        /// <returns>購入年</returns>
        private static int GetPurchaseYear(int[] productCode)
        {
            // Values 16 to 31 fold onto 0 to 15, and the result is an offset from 2006, so years
            // range over 2006 to 2021; e.g. 20 folds to 4 and gives 2010.
            int ret = productCode[8];
            if (ret > 15)
            {
                ret -= 16;
            }

            if (ret < 0 || ret > 15)
                throw new ApplicationException("不正な購入年です：" + ret);

            return ret + 2006;
        }

        /// <summary>
        /// 購入月を返す
        /// </summary>
        /// <param name="productCode">シリアルキー</param>
        /// <returns>購入月</returns>
        private static int GetPurchaseMonth(int[] productCode)
        {
            // Folds the same way as the year, then accepts only 1 to 12: e.g. 19 folds to 3
            // (March), while 0, 13, 16 (folds to 0) and 29 (folds to 13) throw.
            int ret = productCode[9];
            if (ret > 15)
            {
                ret -= 16;
            }

            if (ret < 1 || ret > 12)
                throw new ApplicationException("不正な購入月です：" + ret);

            return ret;
        }

        /// <summary>
        /// 購入日を返す
        /// </summary>
        /// <param name="productCode">シリアルキー</param>
        /// <returns>購入日</returns>
        private static int GetPurchaseDay(int[] productCode)
        {
            // The day is not folded: 1 to 31 is taken as is and 0 throws. Whether the day exists
            // in its month is checked only by the DateTime constructor in GetPeriod.
            int ret = productCode[10];

            if (ret < 1 || ret > 31)
                throw new ApplicationException("不正な購入日です：" + ret);
            return ret;
        }

        /// <summary>
        /// 購入時間（秒）を返す
        /// </summary>
        /// <param name="productCode">シリアルキー</param>
        /// <returns>購入秒</returns>
        private static int GetPurchaseSeconds(int[] productCode)
        {
            int ret = productCode[11] * 32 * 32 + productCode[12] * 32 + productCode[13];
            if (ret < 0 || ret > 28800)
                throw new ApplicationException("不正な購入秒です：" + ret);

            return ret;
        }

        /// <summary>
        /// ファミリーIDを返す
        /// </summary>
        /// <param name="productCode">シリアルキー</param>
        /// <returns>ファミリーID</returns>
        private static int GetFamilyID(int[] productCode)
        {
            // The family ID is a two-digit base-32 number from positions 14 and 15, e.g. 3 and 7
            // give 3 * 32 + 7 = 103; results from 1000 up to the maximum of 1023 are rejected.
            int ret = productCode[14] * 32 + productCode[15];
            if (ret < 0 || ret > 999)
                throw new ApplicationException("familyIDの値が不正です：" + ret);
            return ret;
        }

        /// <summary>
        /// ファイルNO.を返す
        /// </summary>
        /// <param name="productCode">シリアルキー</param>
        /// <returns>ファイルNO.</returns>
        private static int GetFamilyMember(int[] productCode)
        {
            // Folds 16 to 31 onto 0 to 15 like the year, so position 16 values 4 and 20 select the
            // same member.
            int ret = productCode[16];
            if (ret > 15)
            {
                ret -= 16;
            }

            if (ret < 0 || ret > 15)
                throw new ApplicationException("familyMemberの値が不正です：" + ret);

            return ret;
        }

        /// <summary>
        /// ファミリーIDとファイルNO.を用いて、fontRecordを決定する
        /// </summary>
        /// <param name="productCode">シリアルキー</param>
        /// <returns>font情報</returns>
        private static FontRecord GetFontRecord(int[] productCode)
        {
            // Indexes the table loaded by the static constructor. A family ID or member index past
            // the end throws IndexOutOfRangeException, and an empty family slot throws
            // NullReferenceException. A gap between members returns null, which then makes
            // GetFontName and GetFontShortName throw NullReferenceException.
            int familyID = GetFamilyID(productCode);
            int familyMember = GetFamilyMember(productCode);

            return fontRecordTable[familyID][familyMember];
        }

        /// <summary>
        /// フォント名を返す
        /// </summary>
        /// <param name="productCode">シリアルキー</param>
        /// <returns>フォント名</returns>
        public static string GetFontName(int[] productCode)
        {
            return GetFontRecord(productCode).fontName;
        }

        /// <summary>
        /// フォントショート名を返す
        /// </summary>
        /// <param name="productCode">シリアルキー</param>
        /// <returns>フォントのショート名</returns>
        public static string GetFontShortName(int[] productCode)
        {
            return GetFontRecord(productCode).fontShortName;
        }

        /// <summary>
        /// ダウンロードすべきファイル名を返す
        /// </summary>
        /// <param name="productCode">シリアルキー</param>
        /// <returns>ダウンロードすべきファイル名</returns>
        public static string GetFileName(int[] productCode)
        {
            // Joins the fixed prefix, the short name from the third CSV column and the .nisw
            // extension, e.g. short name ABC sits between the prefix and .nisw.
            StringBuilder fileName = new StringBuilder();
            fileName.Append("PELSALIA_");
            fileName.Append(GetFontShortName(productCode));
            fileName.Append(".nisw");

            return fileName.ToString();
        }

        /// <summary>
        /// font情報定義テーブルの1レコード
        /// </summary>
        internal class FontRecord
        {
            /// <summary>
            /// One CSV row, columns 0 to 4 in order, never changed after construction; familyID and
            /// familyMember are also its position in fontRecordTable.
            /// </summary>
            private readonly string _category;
            private readonly string _fontName;
            private readonly string _fontShortName;
            private readonly int _familyID;
            private readonly int _familyMember;

            internal string category { get { return _category; } }
            internal string fontName { get { return _fontName; } }
            internal string fontShortName { get { return _fontShortName; } }
            internal int familyID { get { return _familyID; } }
            internal int familyMember { get { return _familyMember; } }

            internal FontRecord(string category, string fontName, string fontShortName, int familyID, int familyMember)
            {
                _category = category;
                _fontName = fontName;
                _fontShortName = fontShortName;
                _familyID = familyID;
                _familyMember = familyMember;
            }
        }

        /// <summary>
        /// 時間単位の列挙体
        /// </summary>
        private enum TimeUnit
        {
            /// <summary>
            /// GetDurationTimeUnit casts two bits straight to this enum, so the values must stay 0
            /// to 3 in this order; GetPeriod handles only the first three.
            /// </summary>
            YEAR = 0,
            MONTH,
            DAY,
            HOUR
        }
    }
}
