namespace mm50PlgHgSheets
{
    /// <summary>
    /// 作成区分
    /// </summary>
    public enum CreteType
    {
        /// <summary>
        /// 初回作成
        /// </summary>
        Shokai,
        /// <summary>
        /// 二回目以降
        /// </summary>
        TwoKaime,
        /// <summary>
        /// 一括作成
        /// </summary>
        Ikkatsu
    }
}
