/*
 * Holds the shared settings and the single XmlDocument that the XML exporters build from. Helpers
 * create id elements, append nodes after a comment, and set attributes only when a value is given.
 * Row checks report blanks through WriteErrorLog, which appends a line naming the insured card and
 * ticket numbers to LogFile. The nested singleton EntryRelationshipData maps entry codes to a
 * column and coding slots and turns a DataRow column into an entryRelationship element. For blank
 * values it falls back on kenpoMode or a group default. The static methods at the end only build
 * SQL text for a per-organization guidance institution table.
 */
using mm40User;
using mm40クラス群;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Xml;
namespace mm50PlgHgSheets
{
    public abstract class mmXmlEng
    {
        /// <summary>
        /// This is the XML Schema instance namespace. The exporters use it for xmlns:xsi and
        /// schemaLocation, and CreateElement uses it for the type attribute of each value element.
        /// </summary>
        internal const string NAME_SPACE = "http://www.w3.org/2001/XMLSchema-instance";

        #region フィールド，プロパティ

        /// <summary>
        /// GetJissiKikan reads its table name from this field, so the field must be set before that
        /// call; left null, the call throws.
        /// </summary>
        public mm50simple.mm団体 mmActive団体 = null;

        public int mm健診年度 = 0;

        public DateTime mm期間_start = new DateTime();
        public DateTime mm期間_end = new DateTime();

        /// <summary>
        /// 実施機関番号(保険者版は保険者番号・委託先版は機関IDから取得)
        /// </summary>
        public long mm指導機関ID = 0;

        /// <summary>
        /// 実施機関名
        /// </summary>
        public string mm保険者名 = "";

        /// <summary>
        /// 作成日
        /// </summary>
        public DateTime createDate = DateTime.Now;

        /// <summary>
        /// 実施機関番号(ダイアログで指定した番号)
        /// </summary>
        public string mmKikanNo = "";

        public DateTime mmFromDate = new DateTime();
        public DateTime mmToDate = new DateTime();
        /// <summary>
        /// 作成区分
        /// </summary>
        public CreteType createType = CreteType.Shokai;
        /// <summary>
        /// 作成回数
        /// </summary>
        public int mmCreateCount = 0;

        /// <summary>
        /// Every node helper creates from this document. XmlNode.AppendChild rejects a node made by
        /// another document, so subclasses replace this field at the start of an export and create
        /// all nodes from it.
        /// </summary>
        protected XmlDocument doc = new XmlDocument();

        /// <summary>
        /// 実施機関の取得
        /// </summary>
        protected string GetJissiKikan(out string jissiKikanName)
        {
            // Returns the institution number of the first row, and its name through
            // jissiKikanName. If no row matches, the query throws.
            string sql =
            @"select
                    番号 [実施機関番号],
                    case when title = '医療保険者' then '%保険者名%' else title end [実施機関名] 
                    from %table%
                    where id = %id%";
            // Values are spliced into the SQL text rather than passed as parameters, so each
            // replacement must yield valid SQL on its own.
            sql = sql.Replace("%id%", mm指導機関ID.ToString());
            sql = sql.Replace("%table%", mm50simple.mm50TableNamesXXX.sql保健指導機関_v(mmActive団体.Tables保健指導));
            // Doubling single quotes keeps the insurer name a single literal inside the case
            // expression, so A'B becomes 'A''B'. A null name yields an empty string.
            sql = sql.Replace("%保険者名%", (mm保険者名 ?? "").Replace("'", "''"));
            DataRow row = mm50simple.mm40Database.doSqlQuery(sql).Rows[0];
            // Column 0 is the institution number and column 1 the name, following the order of the
            // select list.
            jissiKikanName = row[1].ToString();
            return row[0].ToString();
        }

        /// <summary>
        /// 識別子(IDを作成する)
        /// </summary>
        protected System.Xml.XmlElement CreateID(string extension, string root, string elementName = "id")
        {
            // An empty extension yields null, so callers can pass the result straight to
            // AppendChild, which skips null. A null extension throws here instead.
            if (extension.Equals("")) return null;
            System.Xml.XmlElement element = doc.CreateElement(elementName);
            element.SetAttribute("extension", extension);
            element.SetAttribute("root", root);
            return element;
        }
        /// <summary>
        /// This is the path that WriteErrorLog appends to. While it stays empty, opening the writer
        /// fails and the error is swallowed, so nothing is logged.
        /// </summary>
        protected string LogFile = "";


        #endregion

        #region メソッド

        /// <summary>
        /// xml作成区分を「国保」とする
        /// </summary>
        public static bool kenpoMode = false;


        /// <summary>
        /// 協会けんぽか
        /// </summary>
        /// <param name="hokenNo">証番号</param>
        /// <returns></returns>
        protected bool IsKyokaiKenpo(string hokenNo)
        {
            // Surrounding spaces are ignored, but the trimmed value must be exactly eight
            // characters or the result is false.
            string hokenNoN = hokenNo.Trim();
            if (hokenNoN.Length != 8) return false;

            //①　記号の左記　[G以下省略　ここまで]　のいずれかの場合が該当すると認める
            //　　備考　－　生年月日を除く
            string kigo = hokenNoN.Substring(0, 2);
            if (!kigo.Equals("01")
                && !kigo.Equals("03")
                && !kigo.Equals("04")) return false;

            //②　記号の桁数が２桁の場合、記号の左３桁と番号の左３桁と併せて同一の数字であること
            //　　備考　－　記号＋番号の左の３桁が【全国健康保険協会管掌健康保険保険者番号】により定める番号と一致
            string bango = hokenNoN.Substring(4, 3);
            // The characters at positions 5 to 7 must be 001. For example, 01230011 passes because
            // it starts with 01 and Substring(4, 3) gives 001, while 01230021 fails because that
            // substring is 002.
            return bango.Equals("001");
        }

        /// <summary>
        /// 保険者番号を適切に変換する
        /// </summary>
        protected string ConvHokenNo(System.Collections.Generic.Dictionary<string, object> infoDic,
            string inputKikanNo = "")
        {
            // A number given in inputKikanNo is returned as is, with no padding. Otherwise the
            // stored insurer number is padded to eight digits, so 123456 becomes 00123456, and a
            // missing tmp_保険者番号 key throws.
            string hokenNo = inputKikanNo;
            if (string.IsNullOrEmpty(hokenNo))
            {
                hokenNo = infoDic["tmp_保険者番号"].ToString().PadLeft(8, '0');
            }

            return hokenNo;
        }

        /// <summary>
        /// XML作成フォルダ名を返す
        /// </summary>
        /// <param name="kikanId">機関ID</param>
        /// <param name="infoDic">作成情報KEYVALUE</param>
        /// <returns></returns>
        protected string GetXmlFolderName(string kikanId, System.Collections.Generic.Dictionary<string, object> infoDic)
        {
            // For example, kikanId "K1", insurer "00123456", created on 2024-04-01 with count 3 gives
            // "K1_00123456_202404013_2". The count is written with no separator or padding, right
            // after the date.
            var fmt = "{0}_{1}_{2:yyyyMMdd}{3}_2";
            return string.Format(fmt, kikanId, ConvHokenNo(infoDic, mmKikanNo), createDate, mmCreateCount);
        }

        /// <summary>
        /// Returns false and logs one line when the column's text is empty. Whitespace-only text
        /// counts as filled, and an unknown column name throws from the DataRow indexer.
        /// </summary>
        protected bool CheckRequired(Dictionary<string, object> infoDic, DataRow row, string fdName,
            string msgFdName = "")
        {
            var ret = true;
            // dbNullは空白に変換する
            if (row[fdName].ToString().Equals(""))
            {
                // The log names the column itself unless a display name was supplied.
                if (msgFdName.Equals("")) msgFdName = fdName;

                WriteErrorLog(infoDic, msgFdName);
                ret = false;
            }

            return ret;
        }

        protected bool CheckOneInput(Dictionary<string, object> infoDic, DataRow row, params string[] fields)
        {
            // The text lengths of all listed columns are summed, so any column with text makes the
            // result true. For example, lengths 0, 0 and 3 sum to 3 and give true.
            long cnt = 0;
            foreach (var fd in fields)
            {
                cnt += (row[fd].ToString().Length);
            }

            if (cnt == 0)
            {
                // When every listed column is blank, one log line names them all joined by commas,
                // such as A,B.
                WriteErrorLog(infoDic, string.Join(",", fields), "１つも入力されていません");
            }

            return (cnt > 0);
        }

        protected void WriteErrorLog(Dictionary<string, object> infoDic,
            string fdName, string logMsg = "入力されていません")
        {
            // Both tmp_ keys are read before the try block, so a missing key throws to the caller
            // rather than being ignored.
            string msg = string.Format("被保険者証番号[{0}]、利用券整理番号[{1}]の{2}が{3}",
                infoDic["tmp_被保険者証番号"].ToString(),
                infoDic["tmp_利用券整理番号"].ToString(),
                fdName, logMsg);
            try
            {

                // The log opens in append mode with the system default encoding and is created if
                // absent. Any failure to open or write is swallowed, so validation carries on.
                using (System.IO.StreamWriter sw =
                    new System.IO.StreamWriter(LogFile, true, System.Text.Encoding.Default))
                {
                    sw.WriteLine(msg);
                    sw.Close();
                }
            }
            catch
            {
                // ignored
            }
        }
        #endregion

        #region ユーティリティー
        /// <summary>
        /// Children are appended in list order. Null entries, which CreateElements can produce, are
        /// skipped by the single-node overload.
        /// </summary>
        protected static void AppendChild(System.Xml.XmlNode parent, List<System.Xml.XmlElement> childs)
        {
            foreach (System.Xml.XmlNode child in childs)
            {
                AppendChild(parent, child);
            }
        }
        /// <summary>
        /// The child is appended first because InsertBefore needs it to be in parent already. The
        /// comment then sits directly before the child, and a null child does nothing.
        /// </summary>
        protected static void AppendChild(System.Xml.XmlNode parent, System.Xml.XmlNode child, string comment = null)
        {
            if (child == null) return;
            parent.AppendChild(child);
            if (comment != null)
            {
                parent.InsertBefore(child.OwnerDocument.CreateComment(comment), child);
            }
        }
        protected static void SetAttribute(System.Xml.XmlElement element, string elementName, string value, DataRow row = null)
        {
            // An empty value adds no attribute, so blank slots in the entry table add nothing.
            // With a row, value names a column and the attribute takes that column's text, which
            // may be empty.
            if (value.Equals("")) return;
            element.SetAttribute(elementName, row == null ? value : row[value].ToString());
        }

        /// <summary>
        /// 空白を除いて全角に変換する
        /// </summary>
        protected static string StrConvWide(string arg)
        {
            // Removes half-width and full-width spaces, then widens the rest with the Visual Basic
            // StrConv, so "a b1" becomes "ａｂ１". A null arg throws at Replace.
            return Microsoft.VisualBasic.Strings.StrConv(arg.Replace(" ", "").Replace("\u3000", ""), Microsoft.VisualBasic.VbStrConv.Wide, 0);
        }

        protected class EntryRelationshipData
        {
            /// <summary>
            /// This is the single shared instance. The private constructor allows no other, and
            /// GetInstance returns this one.
            /// </summary>
            private static EntryRelationshipData instance = new EntryRelationshipData();

            /// <summary>
            /// These are slot positions in each entryDic array, which is looked up by entry code.
            /// An empty slot leaves out the matching attribute, unit or coded form. A set
            /// EFFECTIVE_TIME selects the width output, and a set SYSTEM_CODE_VALUE selects a coded
            /// value.
            /// </summary>
            private const int ENTRY_CODE = 0;               //エントリーコード
            private const int DB_FIELD = 1;                 //DBフィールド名
            private const int TYPE_CODE = 2;                //typeCode
            private const int CLASS_CODE = 3;               //classCode
            private const int MOOD_CODE = 4;                //moodCode
            private const int XSI_TYPE = 5;                 //xsi:type
            private const int UNIT = 6;                     //unit
            private const int EFFECTIVE_TIME = 7;           //effectiveTime
            private const int DISPLAY_NAME = 8;             //ＸＭＬ名
            private const int SYSTEM_CODE_CODE = 9;         //決まったCODE
            private const int SYSTEM_CODE_VALUE = 10;       //決まったコード時のタグ名(code,value)

            //参考：https://tokuteikenshin.jp/checkup2007/renkei/
            //    Ver.6 (PDF: 953KB)12月26日
            //          保健指導用　セットアップファイル設定値一覧
            //エントリーコードは古い「連携ガイドライン」より借りてきた
            private System.Collections.Generic.Dictionary<string, string[]> entryDic = new Dictionary<string, string[]>()
            {
                // MST
                {"1020000001", new string[] { "1020000001", "支援レベル", "COMP", "OBS", "EVN", "CD", "", "", "", "1.2.392.200119.6.1006","1.2.392.200119.6.3001" } },
				{"1020000002", new string[] { "1020000002", "行動変容ステージ", "COMP", "OBS", "EVN", "CD", "", "", "", "1.2.392.200119.6.1006","1.2.392.200119.6.3002" } },
				{"1020000003", new string[] { "1020000003", "保健指導コース名", "COMP", "OBS", "EVN", "ST", "", "", "保健指導コース名", "", "" } },

                // 計画支援記録
                {"1041800117", new string[] { "1041800117", "計画上の実施回数", "COMP", "OBS", "INT", "INT", "", "", "", "", "" } },				
				{"1041101117", new string[] { "1041101117", "計画上の実施回数（個別支援A）", "COMP", "OBS", "INT", "INT", "", "", "", "", "" } },
				{"1041101113", new string[] { "1041101113", "計画上の合計実施時間（個別支援A）", "COMP", "OBS", "INT", "PQ", "min", "", "", "", "" } },
				{"1041201117", new string[] { "1041201117", "計画上の実施回数（個別支援B）", "COMP", "OBS", "INT", "INT", "", "", "", "", "" } },
				{"1041201113", new string[] { "1041201113", "計画上の合計実施時間（個別支援B）", "COMP", "OBS", "INT", "PQ", "min", "", "", "", "" } },
				{"1041302117", new string[] { "1041302117", "計画上の実施回数（グループ支援）", "COMP", "OBS", "INT", "INT", "", "", "", "", "" } },
				{"1041302113", new string[] { "1041302113", "合計実施時間（グループ支援）", "COMP", "OBS", "INT", "PQ", "min", "", "", "", "" } },		
				{"1041103117", new string[] { "1041103117", "計画上の実施回数（電話Aによる支援）", "COMP", "OBS", "INT", "INT", "", "", "", "", "" } },						
				{"1041103113", new string[] { "1041103113", "計画上の合計実施時間（電話Aによる支援）", "COMP", "OBS", "INT", "PQ", "min", "", "", "", "" } },
				{"1041104117", new string[] { "1041104117", "計画上の実施回数（e-mailAによる支援）", "COMP", "OBS", "INT", "INT", "", "", "", "", "" } },			
				{"1041203117", new string[] { "1041203117", "計画上の実施回数（電話Bによる支援）", "COMP", "OBS", "INT", "INT", "", "", "", "", "" } },			
				{"1041203113", new string[] { "1041203113", "計画上の合計実施時間（電話Bによる支援）", "COMP", "OBS", "INT", "PQ", "min", "", "", "", "" } },
				{"1041204117", new string[] { "1041204117", "計画上の実施回数（e-mailBによる支援）", "COMP", "OBS", "INT", "INT", "", "", "", "", "" } },				
				{"1041100114", new string[] { "1041100114", "計画上によるポイント（支援A)", "COMP", "OBS", "INT", "INT", "", "", "", "", "" } },
				{"1041200114", new string[] { "1041200114", "計画上によるポイント（支援B)", "COMP", "OBS", "INT", "INT", "", "", "", "", "" } },
				{"1041800114", new string[] { "1041800114", "計画上によるポイント（合計)", "COMP", "OBS", "INT", "INT", "", "", "", "", "" } },
				// 実績支援記録
				{"1042800117", new string[] { "1042800117", "実施上の実施回数", "COMP", "OBS", "EVN", "INT", "", "", "", "", "" } },				
				{"1042101117", new string[] { "1042101117", "実施上の実施回数（個別支援A）", "COMP", "OBS", "EVN", "INT", "", "", "", "", "" } },
				{"1042101113", new string[] { "1042101113", "実施上の合計実施時間（個別支援A）", "COMP", "OBS", "EVN", "PQ", "min", "", "", "", "" } },
				{"1042201117", new string[] { "1042201117", "実施上の実施回数（個別支援B）", "COMP", "OBS", "EVN", "INT", "", "", "", "", "" } },
				{"1042201113", new string[] { "1042201113", "実施上の合計実施時間（個別支援B）", "COMP", "OBS", "EVN", "PQ", "min", "", "", "", "" } },	
				{"1042302117", new string[] { "1042302117", "実施上の実施回数（グループ支援）", "COMP", "OBS", "EVN", "INT", "", "", "", "", "" } },
				{"1042302113", new string[] { "1042302113", "実施上の合計実施時間（グループ支援）", "COMP", "OBS", "EVN", "PQ", "min", "", "", "", "" } },		
				{"1042103117", new string[] { "1042103117", "実施上の実施回数（電話Aによる支援）", "COMP", "OBS", "EVN", "INT", "", "", "", "", "" } },						
				{"1042103113", new string[] { "1042103113", "実施上の合計実施時間（電話Aによる支援）", "COMP", "OBS", "EVN", "PQ", "min", "", "", "", "" } },
				{"1042104117", new string[] { "1042104117", "実施上の実施回数（e-mailAによる支援）", "COMP", "OBS", "EVN", "INT", "", "", "", "", "" } },			
				{"1042203117", new string[] { "1042203117", "実施上の実施回数（電話Bによる支援）", "COMP", "OBS", "EVN", "INT", "", "", "", "", "" } },			
				{"1042203113", new string[] { "1042203113", "実施上の合計実施時間（電話Bによる支援）", "COMP", "OBS", "EVN", "PQ", "min", "", "", "", "" } },
				{"1042204117", new string[] { "1042204117", "実施上の実施回数（e-mailBによる支援）", "COMP", "OBS", "EVN", "INT", "", "", "", "", "" } },				
				{"1042100114", new string[] { "1042100114", "実施上の支援によるポイント（支援A)", "COMP", "OBS", "EVN", "INT", "", "", "", "", "" } },
				{"1042200114", new string[] { "1042200114", "実施上の支援によるポイント（支援B)", "COMP", "OBS", "EVN", "INT", "", "", "", "", "" } },
				{"1042800114", new string[] { "1042800114", "実施上の支援によるポイント（合計)", "COMP", "OBS", "EVN", "INT", "", "", "", "", "" } },
				{"1042800118", new string[] { "1042800118", "禁煙指導の実施回数", "COMP", "OBS", "EVN", "INT", "", "", "", "", "" } },
				{"1042000022", new string[] { "1042000022", "支援の終了日", "COMP", "OBS", "EVN", "ST", "", "", "", "", "" } },
				// 初回支援履歴
				{"1032100013", new string[] { "1032100013", "支援の実施時間", "COMP", "OBS", "EVN", "", "min","1", "", "", "" } },
				{"1032100014", new string[] { "1032100014", "支援のポイント", "COMP", "OBS", "EVN", "INT", "", "", "", "", "" } },
				// 追跡支援履歴
				{"1032200013", new string[] { "1032200013", "支援の実施時間", "COMP", "OBS", "EVN", "", "min","1", "", "", "" } },
				{"1032200014", new string[] { "1032200014", "支援のポイント", "COMP", "OBS", "EVN", "INT", "", "", "", "", "" } },
				// 中間評価履歴
				{"1032000013", new string[] { "1032000013", "中間評価の実施時間", "COMP", "OBS", "EVN", "", "min","1", "", "", "" } },
				{"1032000014", new string[] { "1032000014", "中間評価のポイント", "COMP", "OBS", "EVN", "INT", "", "", "", "", "" } },
				{"1032001031", new string[] { "1032001031", "中間評価時の腹囲", "COMP", "OBS", "EVN", "PQ", "cm", "", "", "", "" } },
				{"1032001032", new string[] { "1032001032", "中間評価時の体重", "COMP", "OBS", "EVN", "PQ", "kg", "", "", "", "" } },
				{"1032001033", new string[] { "1032001033", "中間評価時の収縮期血圧", "COMP", "OBS", "GOL", "PQ", "mm[Hg]", "", "", "", "" } },
				{"1032001034", new string[] { "1032001034", "中間評価時の拡張期血圧", "COMP", "OBS", "GOL", "PQ", "mm[Hg]", "", "", "", "" } },
				{"1032001042", new string[] { "1032001042", "中間評価時の生活習慣改善（栄養・食生活）", "COMP", "OBS", "EVN", "CD", "","","","" ,"1.2.392.200119.6.3010" } },
				{"1032001041", new string[] { "1032001041", "中間評価時の生活習慣改善（身体活動）", "COMP", "OBS", "EVN", "CD", "","","","" ,"1.2.392.200119.6.3010" } },
				{"1032001043", new string[] { "1032001043", "中間評価時の生活習慣改善 (喫煙)", "COMP", "OBS", "EVN", "CD", "","","","" ,"1.2.392.200119.6.3011" } },
				// 最終評価履歴
				{"1042000116", new string[] { "1042000116", "評価ができない場合の確認回数", "COMP", "OBS", "EVN", "INT", "", "", "", "", "" } },
				{"1042001031", new string[] { "1042001031", "評価時の腹囲", "COMP", "OBS", "EVN", "PQ", "cm", "", "", "", "" } },
				{"1042001032", new string[] { "1042001032", "評価時の体重", "COMP", "OBS", "EVN", "PQ", "kg", "", "", "", "" } },
				{"1042001033", new string[] { "1042001033", "評価時の収縮期血圧", "COMP", "OBS", "GOL", "PQ", "mm[Hg]", "", "", "", "" } },
				{"1042001034", new string[] { "1042001034", "評価時の拡張期血圧", "COMP", "OBS", "GOL", "PQ", "mm[Hg]", "", "", "", "" } },
				{"1042001042", new string[] { "1042001042", "評価時の生活習慣改善（栄養・食生活）", "COMP", "OBS", "EVN", "CD","","","","" ,"1.2.392.200119.6.3010" } },
				{"1042001041", new string[] { "1042001041", "評価時の生活習慣改善（身体活動）", "COMP", "OBS", "EVN", "CD","","","","" ,"1.2.392.200119.6.3010" } },
				{"1042001043", new string[] { "1042001043", "評価時の生活習慣改善 (喫煙)", "COMP", "OBS", "EVN", "CD","","","","" ,"1.2.392.200119.6.3011" } },

				// 面接
				{"1022000013", new string[] { "1022000013", "面接の実施時間", "COMP", "OBS", "EVN", "", "min","1", "", "", "" } },
				// 特定保健指導手順4問診情報
				{"1021001031", new string[] { "1021001031", "目標腹囲", "COMP", "OBS", "GOL", "PQ", "cm", "", "", "", "" } },
				{"1021001032", new string[] { "1021001032", "目標体重", "COMP", "OBS", "GOL", "PQ", "kg", "", "", "", "" } },
				{"1021001033", new string[] { "1021001033", "目標収縮期血圧", "COMP", "OBS", "GOL", "PQ", "mm[Hg]", "", "", "", "" } },
				{"1021001034", new string[] { "1021001034", "目標拡張期血圧", "COMP", "OBS", "GOL", "PQ", "mm[Hg]", "", "", "", "" } },
				{"1021001050", new string[] { "1021001050", "１日の削減目標エネルギー量", "COMP", "OBS", "GOL", "PQ", "kcal", "", "", "", "" } },
				{"1021001051", new string[] { "1021001051", "１日の運動による削減目標エネルギー量", "COMP", "OBS", "GOL", "PQ", "kcal", "", "", "", "" } },
				{"1021001052", new string[] { "1021001052", "１日の食事による削減目標エネルギー量", "COMP", "OBS", "GOL", "PQ", "kcal", "", "", "", "" } },
				{"1021000020", new string[] { "1021000020", "継続的支援予定期間", "COMP", "OBS", "INT", "PQ", "wk", "", "", "", "" } }
	
            };

            private EntryRelationshipData()
            {
            }

            internal static EntryRelationshipData GetInstance()
            {
                return instance;
            }

            /// <summary>
            /// Builds one element per code for a group of related entries. If any code's column has
            /// text, each blank entry gets defaultValue; if none has text, the default stays empty
            /// and blank entries become null list items. Each element is built with defMode true,
            /// so the default applies whatever kenpoMode is. For example, A = "3", B blank and a
            /// default of "0" give B the value 0.
            /// </summary>
            internal List<XmlElement> CreateElements(XmlDocument doc, DataRow row, string[] entryCodes, string defaultValue = "", bool defMode = false)
            {
                List<XmlElement> elements = new List<XmlElement>();
                string setDefaultValue = "";
                foreach (var entryCode in entryCodes)
                {
                    // An entry code missing from the table throws KeyNotFoundException here.
                    var rec = entryDic[entryCode];
                    var data = row == null ? null : row[rec[DB_FIELD]];
                    // A DBNull column gives an empty string, so it counts as blank.
                    if (data != null && data.ToString().Length > 0)
                    {
                        setDefaultValue = defaultValue;
                        break;
                    }
                }

                foreach (var entryCode in entryCodes)
                {
                    elements.Add(CreateElement(doc, row, entryCode, setDefaultValue, true));
                }
                return elements;
            }

            /// <summary>
            /// Turns one table entry and its DataRow column into an entryRelationship holding an
            /// observation. For example, code 1042001032 with 65.5 gives typeCode COMP, and
            /// classCode OBS with moodCode EVN. It also adds a comment with the column name, a code
            /// element with code 1042001032, and a value element of type PQ with value 65.5 and
            /// unit kg.
            /// </summary>
            internal XmlElement CreateElement(XmlDocument doc, DataRow row, string entryCode, string defaultValue = "", bool defMode = false, bool bPrefix = false)
            {
                var rec = entryDic[entryCode];
                var data = row == null ? null : row[rec[DB_FIELD]];
                //defModeの場合は国保のみ
                if (data == null || data.ToString().Equals(""))
                {
                    // A blank value falls back to defaultValue only when kenpoMode or defMode is
                    // set and the default is not empty. Otherwise no element is made and null is
                    // returned.
                    if (!(kenpoMode || defMode) || defaultValue.Equals("")) return null;
                    data = defaultValue;
                }
                string sData = data.ToString();

                // DateTime data is written as yyyyMMdd, so 1 April 2024 becomes 20240401. Any
                // other type uses its ToString text.
                if (data.GetType() == typeof(DateTime))
                {
                    sData = ((DateTime)data).ToString("yyyyMMdd");
                }

                XmlElement entryRelationship = doc.CreateElement("entryRelationship");
                SetAttribute(entryRelationship, "typeCode", rec[TYPE_CODE]);
                XmlElement observation = doc.CreateElement("observation");
                SetAttribute(observation, "classCode", rec[CLASS_CODE]);
                SetAttribute(observation, "moodCode", rec[MOOD_CODE]);
                XmlElement code = doc.CreateElement("code");
                SetAttribute(code, "code", rec[ENTRY_CODE]);
                SetAttribute(code, "codeSystem", rec[SYSTEM_CODE_CODE]);
                SetAttribute(code, "displayName", rec[DISPLAY_NAME]);
                observation.AppendChild(code);
                // The column name goes in as a comment directly before code, so code must already
                // be appended.
                observation.InsertBefore(doc.CreateComment(rec[DB_FIELD]), code);
                // Entries with the effectiveTime slot set, such as 1032100013, put the value and
                // unit in effectiveTime/width instead of a value element.
                if (!rec[EFFECTIVE_TIME].Equals(""))
                {
                    XmlElement effectiveTime = doc.CreateElement("effectiveTime");
                    // The code variable is reused for the width element; the code element already
                    // appended stays in place.
                    code = doc.CreateElement("width");
                    code.SetAttribute("value", sData);
                    code.SetAttribute("unit", rec[UNIT]);
                    effectiveTime.AppendChild(code);
                    observation.AppendChild(effectiveTime);
                }
                else
                {
                    code = doc.CreateElement("value");
                    // The type attribute goes in the XMLSchema-instance namespace and carries the
                    // entry's data type, such as PQ or CD.
                    code.SetAttribute("type", NAME_SPACE, rec[XSI_TYPE]);
                    // ST data goes into the element text. Entries with SYSTEM_CODE_VALUE set write
                    // code and codeSystem, and the rest write a value attribute.
                    if (rec[XSI_TYPE].Equals("ST"))
                    {
                        code.InnerText = sData;
                    }
                    else if (rec[SYSTEM_CODE_VALUE].Equals(""))
                    {
                        SetAttribute(code, "value", sData);
                    }
                    else
                    {
                        SetAttribute(code, "code", sData);
                        SetAttribute(code, "codeSystem", rec[SYSTEM_CODE_VALUE]);
                    }
                    // A unit such as kg or min is added only when the entry has one.
                    SetAttribute(code, "unit", rec[UNIT]);
                    observation.AppendChild(code);
                }
                entryRelationship.AppendChild(observation);
                return entryRelationship;
            }
        }
        #endregion

        #region Sql文
        /// <summary>
        /// 保健指導機関テーブルを取得する
        /// </summary>
        /// <param name="dn">団体ID(保健指導データのみ対象)</param>
        /// <returns>SQL文字列</returns>
        internal static string sql保健指導機関(mm50simple.mm団体 dn)
        {
            string sql =
            @"select
                [名称],
                [郵便番号],
                [所在地],
                [電話番号],
                [提出機関番号]
            from %table%";
            // The organization id is zero-padded to three digits, so id 7 gives
            // [mm50_d007_保健指導機関].
            sql = sql.Replace("%table%", $"[mm50_d{dn.id:D3}_保健指導機関]");
            return sql;
        }

        /// <summary>
        /// 提出機関番号の列はあるか
        /// </summary>
        /// <param name="dn">団体ID(保健指導データのみ対象)</param>
        /// <returns>SQL文字列</returns>
        internal static string sqlExists提出機関番号Col(mm50simple.mm団体 dn)
        {
            // sp_columns returns a row only when the named column exists, so an empty result means
            // the column is absent.
            string sql = @"sp_columns %table%, @column_name = [提出機関番号]";
            sql = sql.Replace("%table%", $"[mm50_d{dn.id:D3}_保健指導機関]");
            return sql;
        }

        /// <summary>
        /// 提出機関番号の列を作る
        /// </summary>
        /// <param name="dn">団体ID(保健指導データのみ対象)</param>
        /// <returns>SQL文字列</returns>
        internal static string sqlAdd提出機関番号(mm50simple.mm団体 dn)
        {
            // This adds the column as varchar(10); SQL Server reports an error if the column
            // already exists.
            string sql = @"alter table %table% add [提出機関番号] varchar(10)";
            sql = sql.Replace("%table%", $"[mm50_d{dn.id:D3}_保健指導機関]");
            return sql;
        }
        #endregion
    }
}
