// 本体プログラム(mm50simpleHg)のスタンドイン：保健指導の報告データ作成エンジン。
// 報告の種類ごとに select 文を１つずつ返す。mm＝健診(個人)、ts＝保健指導、ms＝保健指導明細。
using mm50simple;
using System;
using System.Collections.Generic;
using System.Linq;

namespace mm50simpleHg
{
    public class mmHgEng報告データ作成
    {
        public int mm健診年度 = 0;

        public mm団体 mmActive団体 = null;

        public DateTime mm期間_start = new DateTime();
        public DateTime mm期間_end = new DateTime();

        public long mm指導機関ID = 0;

        public string mm保険者名 = "";

        //保健指導明細の種別
        const int SHUBETSU_SHOKAI = 1;      //初回面接
        const int SHUBETSU_KEIZOKU_A = 2;   //継続支援A
        const int SHUBETSU_CHUKAN = 3;      //中間評価
        const int SHUBETSU_KEIZOKU_B = 4;   //継続支援B
        const int SHUBETSU_SAISHU = 5;      //最終評価
        const int SHUBETSU_TOCHU = 6;       //途中終了

        static readonly string[] COL_初回 = {
            "面接による支援の支援形態", "面接の実施者", "面接の実施時間", "保健指導コース名", "支援レベル", "行動変容ステージ",
            "目標腹囲", "目標体重", "目標収縮期血圧", "目標拡張期血圧",
            "１日の削減目標エネルギー量", "１日の運動による削減目標エネルギー量", "１日の食事による削減目標エネルギー量", "継続的支援予定期間",
            "計画上の実施回数", "計画上の実施回数（個別支援A）", "計画上の合計実施時間（個別支援A）",
            "計画上の実施回数（個別支援B）", "計画上の合計実施時間（個別支援B）",
            "計画上の実施回数（グループ支援）", "合計実施時間（グループ支援）",
            "計画上の実施回数（電話Aによる支援）", "計画上の合計実施時間（電話Aによる支援）", "計画上の実施回数（e-mailAによる支援）",
            "計画上の実施回数（電話Bによる支援）", "計画上の合計実施時間（電話Bによる支援）", "計画上の実施回数（e-mailBによる支援）",
            "計画上によるポイント（支援A)", "計画上によるポイント（支援B)", "計画上によるポイント（合計)" };

        static readonly string[] COL_継続 = {
            "支援の支援形態", "支援の実施者", "支援の委託先保健指導機関番号", "支援の委託先保健指導機関名", "支援の実施時間", "支援のポイント" };

        static readonly string[] COL_中間 = {
            "中間評価の支援形態", "中間評価時の実施者", "支援の委託先保健指導機関番号", "支援の委託先保健指導機関名",
            "中間評価の実施時間", "中間評価のポイント", "中間評価時の腹囲", "中間評価時の体重", "中間評価時の収縮期血圧", "中間評価時の拡張期血圧",
            "中間評価時の生活習慣改善（栄養・食生活）", "中間評価時の生活習慣改善（身体活動）", "中間評価時の生活習慣改善 (喫煙)" };

        static readonly string[] COL_実施回数 = {
            "実施上の実施回数", "実施上の実施回数（個別支援A）", "実施上の合計実施時間（個別支援A）",
            "実施上の実施回数（個別支援B）", "実施上の合計実施時間（個別支援B）",
            "実施上の実施回数（グループ支援）", "実施上の合計実施時間（グループ支援）",
            "実施上の実施回数（電話Aによる支援）", "実施上の合計実施時間（電話Aによる支援）", "実施上の実施回数（e-mailAによる支援）",
            "実施上の実施回数（電話Bによる支援）", "実施上の合計実施時間（電話Bによる支援）", "実施上の実施回数（e-mailBによる支援）",
            "実施上の支援によるポイント（支援A)", "実施上の支援によるポイント（支援B)", "実施上の支援によるポイント（合計)",
            "禁煙指導の実施回数", "支援の終了日" };

        static readonly string[] COL_最終 = new string[] {
            "評価の支援形態又は確認方法", "評価の実施者", "評価時の腹囲", "評価時の体重", "評価時の収縮期血圧", "評価時の拡張期血圧",
            "評価時の生活習慣改善（栄養・食生活）", "評価時の生活習慣改善（身体活動）", "評価時の生活習慣改善 (喫煙)",
            "評価ができない場合の確認回数" }.Concat(COL_実施回数).ToArray();

        string table健診 = "";
        string table保健指導 = "";
        string table明細 = "";

        /// <summary>
        /// 団体からテーブル名を決める
        /// </summary>
        public void doInit()
        {
            table健診 = $"[{mmActive団体.Tables保健指導}_健診]";
            table保健指導 = $"[{mmActive団体.Tables保健指導}_保健指導]";
            table明細 = mm40保健指導テーブル.mmSqlTable保健指導明細(mmActive団体);
        }

        /// <summary>
        /// 報告の種類ごとの SQL 文
        /// </summary>
        /// <param name="addCol">追加の列(カンマで始まる)</param>
        /// <param name="where">追加の条件(空白なら無し)</param>
        public Dictionary<string, string> getSql(string addCol, string where)
        {
            return new Dictionary<string, string>()
            {
                {"初回", CreateSql(SHUBETSU_SHOKAI, "面接の実施日付", COL_初回, addCol, where) },
                {"継続Ａ", CreateSql(SHUBETSU_KEIZOKU_A, "支援の実施日付", COL_継続, addCol, where) },
                {"継続Ｂ", CreateSql(SHUBETSU_KEIZOKU_B, "支援の実施日付", COL_継続, addCol, where) },
                {"中間", CreateSql(SHUBETSU_CHUKAN, "中間評価の実施日付", COL_中間, addCol, where) },
                {"最終", CreateSql(SHUBETSU_SAISHU, "評価の実施日付", COL_最終, addCol, where) },
                {"途中終了", CreateSql(SHUBETSU_TOCHU, "", new string[0], addCol, where) },
                {"途中終了_実施回数", CreateSql(SHUBETSU_TOCHU, "", COL_実施回数, addCol, where) }
            };
        }

        private string CreateSql(int shubetsu, string jissiDateCol, string[] cols, string addCol, string where)
        {
            string sql =
            @"select
                ts.[中断日] [途中終了又は中断年月日]
                %cols%
                %addCol%
            from %table健診% mm
                inner join %table保健指導% ts on ts.[健診id] = mm.[id]
                inner join %table明細% ms on ms.[保健指導id] = ts.[id]
            where ms.[種別] = %種別%";
            // 〜の実施日付は明細の実施日
            string jissiDate = jissiDateCol.Equals("") ? "" : $",ms.[実施日] [{jissiDateCol}]";
            sql = sql.Replace("%cols%", jissiDate + string.Concat(cols.Select(col => $",ms.[{col}]")));
            sql = sql.Replace("%addCol%", addCol);
            sql = sql.Replace("%table健診%", table健診);
            sql = sql.Replace("%table保健指導%", table保健指導);
            sql = sql.Replace("%table明細%", table明細);
            sql = sql.Replace("%種別%", shubetsu.ToString());
            if (!string.IsNullOrEmpty(where))
            {
                sql += " and (" + where + ")";
            }
            return sql;
        }
    }
}
