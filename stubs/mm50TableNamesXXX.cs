// 本体プログラム(mm50simple)のスタンドイン：テーブル名。プラグインが使うメンバーだけを持つ。
namespace mm50simple
{
    public static class mm50TableNamesXXX
    {
        /// <summary>
        /// 保健指導機関一覧(id, 番号, title)
        /// </summary>
        public static string sql保健指導機関_v(string tables保健指導)
        {
            return $"[{tables保健指導}_保健指導機関_v]";
        }
    }

    public static class mm40保健指導テーブル
    {
        public static string mmSqlTable保健指導明細(mm団体 dn)
        {
            return $"[{dn.Tables保健指導}_保健指導明細]";
        }

        public static string mmSqlTable保健指導明細_実施済通番_v(mm団体 dn)
        {
            return $"[{dn.Tables保健指導}_保健指導明細_実施済通番_v]";
        }
    }
}
