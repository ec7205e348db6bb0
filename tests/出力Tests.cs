/*
 * Runs report creation on seeded 健診 and 保健指導 rows and checks what lands under the output folder.
 * Each test seeds rows through mm40Database.doSqlExec, calls Run with a report kind, a period, a
 * guidance-institution id and an insurer name, then reads the per-insurer folder, its data files,
 * the index ix08_V08.xml, the summary su08_V08.xml and the log. The shared constant below seeds
 * the guidance side, so each test only adds its own 健診 rows.
 */
using mm50simple;
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace mm50PlgHgSheets.Tests
{
    /// <summary>
    /// 保険者フォルダごとの目次・要約ファイルとエラーログ
    /// </summary>
    public class 出力Tests : PlgTestBase
    {
        /// <summary>
        /// Gives each of 健診 ids 1 to 3 one 保健指導 row and one initial-interview row, so any test that
        /// uses it must seed exactly those three 健診 ids.
        /// </summary>
        const string 三人の初回面接 =
            保健指導 + "(1, 1, null), (2, 2, null), (3, 3, null);" +
            初回 + @"(1, 1, 1, '2024-05-10', '1', '2', 30, '動機付け支援コース', '2', null),
                     (2, 2, 1, '2024-05-20', '1', '2', 30, '動機付け支援コース', '2', null),
                     (3, 3, 1, '2024-06-01', '1', '2', 30, '動機付け支援コース', '2', null);";

        [Fact]
        public void 保険者ごとのフォルダに連番のファイルと目次と要約を書く()
        {
            // Persons 1 and 2 share insurer number 06130012, while person 3 has the seven-digit
            // 6130020, so the run must split them into two folders.
            mm40Database.doSqlExec(
                健診 + @"(1, 'P1', 'ア', '1001', '24000000001', '24000000101', null, 'ヤマダ タロウ', '1', '1970-04-01', '100-0001', '06130012', 2),
                         (2, 'P2', 'ア', '1002', '24000000002', '24000000102', null, 'スズキ ハナコ', '2', '1965-10-15', '100-0002', '06130012', 2),
                         (3, 'P3', 'イ', '2001', '24000000003', '24000000103', null, 'サトウ ジロウ', '1', '1980-01-20', '100-0003', '6130020', 2);" +
                三人の初回面接);

            Run("Shokai", "2024/04/01", "2025/03/31", "1", "テスト健保");

            string today = DateTime.Now.ToString("yyyyMMdd");
            // When Run gets no seventh argument, the digit after the date is expected to be 0.
            // 起動Tests expects 3 there when 3 is passed.
            string folder = Path.Combine(XmlDir, $"1310000009_06130012_{today}0_2");
            // One data file per person, numbered from 000001 within the folder. The names are
            // sorted because Directory.GetFiles gives no fixed order.
            Assert.Equal(new[] { $"g1310000009{today}02000001.xml", $"g1310000009{today}02000002.xml" },
                Directory.GetFiles(Path.Combine(folder, "data")).Select(Path.GetFileName).OrderBy(f => f));
            var ix = XDocument.Load(Path.Combine(folder, "ix08_V08.xml"));
            Assert.Equal("1310000009", Elements(Elements(ix, "sender")[0], "id")[0].Attribute("extension").Value);
            Assert.Equal("06130012", Elements(Elements(ix, "receiver")[0], "id")[0].Attribute("extension").Value);
            // Both counts are 2 because this folder holds only persons 1 and 2.
            Assert.Equal("2", Elements(ix, "totalRecordCount")[0].Attribute("value").Value);
            Assert.Equal("2", Elements(XDocument.Load(Path.Combine(folder, "su08_V08.xml")), "totalSubjectCount")[0].Attribute("value").Value);

            // 保険者番号は8桁に0埋め
            string folder2 = Path.Combine(XmlDir, $"1310000009_06130020_{today}0_2");
            Assert.Single(Directory.GetFiles(Path.Combine(folder2, "data")));
            Assert.Equal("1", Elements(XDocument.Load(Path.Combine(folder2, "su08_V08.xml")), "totalSubjectCount")[0].Attribute("value").Value);

            // 作成日を決めたときは、フォルダとファイルの名前も目次と同じ作成日にする
            Directory.Delete(outDir, true);
            // The engine is built directly rather than through Run, so that createDate can be
            // fixed. 2020-01-02 must then appear in the folder name, in every file name and in
            // creationTime, with nothing taken from today.
            new mmHgXmlEng { mmActive団体 = new mm団体 { id = 901, 出力先フォルダ = outDir }, mmFromDate = new DateTime(2024, 4, 1),
                mmToDate = new DateTime(2025, 3, 31), mm指導機関ID = 1, createDate = new DateTime(2020, 1, 2) }.doCreate(outDir + @"\xml\");
            folder = Path.Combine(XmlDir, "1310000009_06130012_202001020_2");
            Assert.Equal(new[] { "g13100000092020010202000001.xml", "g13100000092020010202000002.xml" },
                Directory.GetFiles(Path.Combine(folder, "data")).Select(Path.GetFileName).OrderBy(f => f));
            Assert.Equal("20200102", Elements(XDocument.Load(Path.Combine(folder, "ix08_V08.xml")), "creationTime")[0].Attribute("value").Value);
        }

        [Fact]
        public void 必須項目の無い人と同じ証番号と利用券の人をログに書きファイルは書く()
        {
            // Person 1 has a null birth date and an empty postal code. Persons 2 and 3 share 証番号
            // 1002 and 利用券 24000000002.
            mm40Database.doSqlExec(
                健診 + @"(1, 'P1', 'ア', '1001', '24000000001', '24000000101', null, 'ヤマダ タロウ', '1', null, '', '06130012', 2),
                         (2, 'P2', 'ア', '1002', '24000000002', '24000000102', null, 'スズキ ハナコ', '2', '1965-10-15', '100-0002', '06130012', 2),
                         (3, 'P3', 'ア', '1002', '24000000002', '24000000103', null, 'スズキ ハナエ', '2', '1966-10-15', '100-0002', '06130012', 2);" +
                三人の初回面接);

            Run("Shokai", "2024/04/01", "2025/03/31", "1", "テスト健保");

            // The exact order is checked: the duplicate message comes before the missing-item
            // messages, and the numbers are written in full-width digits.
            Assert.Equal(new[] {
                "被保険者証番号[１００２]、利用券整理番号[24000000002]の方が複数人存在しています。",
                "被保険者証番号[１００１]、利用券整理番号[24000000001]の生年月日が入力されていません",
                "被保険者証番号[１００１]、利用券整理番号[24000000001]の郵便番号が入力されていません" }, Lines(Log()));
            // Neither a missing item nor a duplicate stops output, so all three people still get a
            // file.
            Assert.NotNull(Doc("１００１"));
            Assert.Equal(3, Files("g*.xml").Length);
        }

        [Fact]
        public void 支援レベル1の最終評価は支援Aと実施上の回数と終了日が無ければログに書く()
        {
            // This 健診 row ends in 1 where the other tests use 2, matching 支援レベル1 in the test name.
            // Only a 最終 row is seeded, with no initial or continuing support.
            mm40Database.doSqlExec(
                健診 + "(1, 'P1', 'ア', '1001', '24000000001', '24000000101', null, 'ヤマダ タロウ', '1', '1970-04-01', '100-0001', '06130012', 1);" +
                保健指導 + "(1, 1, null);" +
                最終 + "(1, 1, 5, '2024-11-20', '1', '2', 83.0, 68.0, '2', '2', 3, null, 180, 180, null);");

            Run("TwoKaime", "2024/04/01", "2025/03/31", "1", "テスト健保");

            // The 報告区分 of a TwoKaime run is expected to be 22.
            Assert.Equal("22", 報告区分(Doc("１００１")));
            string log = Log();
            Assert.Contains("の支援Ａが１回は必要です", log);
            // One message lists every empty 支援A count column, joined by commas in column order,
            // instead of one line per column.
            Assert.Contains("の実施上の実施回数（個別支援A）,実施上の実施回数（グループ支援）,実施上の実施回数（電話Aによる支援）,実施上の実施回数（e-mailAによる支援）が１つも入力されていません", log);
            Assert.Contains("の支援の終了日が入力されていません", log);
        }
    }
}
