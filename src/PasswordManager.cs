namespace FontUtility
{
    /// <summary>
    /// フォント情報定義ファイルのパスワードを管理する
    /// </summary>
    public static class PasswordManager
    {
        /// <summary>
        /// フォント情報定義ファイル（tbl_font.pelsalia）を展開するパスワード
        /// </summary>
        public const string PASSWORD = "PelsaliaFontTable";
    }
}
