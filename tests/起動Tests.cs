/*
 * Checks how a report run starts: the 提出機関番号 column is added to the institution table, progress is
 * printed, an institution number can be forced for the output, and representedOrganization is
 * filled in. 二人 seeds two people with different insurer numbers, each with one initial interview.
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
    /// 起動：提出機関番号の列、進み具合の表示、実施機関
    /// </summary>
    public class 起動Tests : PlgTestBase
    {
        const string 二人 =
            健診 + @"(1, 'P1', 'ア', '1001', '24000000001', '24000000101', null, 'ヤマダ タロウ', '1', '1970-04-01', '100-0001', '06130012', 2),
                     (2, 'P2', 'イ', '2001', '24000000002', '24000000102', null, 'スズキ ハナコ', '2', '1965-10-15', '100-0002', '01130012', 2);" +
            保健指導 + "(1, 1, null), (2, 2, null);" +
            初回 + "(1, 1, 1, '2024-05-10', '1', '2', 30, '動機付け支援コース', '2', null), (2, 2, 1, '2024-05-20', '1', '2', 30, '動機付け支援コース', '2', null);";

        private int 提出機関番号列()
        {
            // Looks up the column in the current database's information_schema, so the result is 1
            // when the column exists and 0 when it does not.
            return mm40Database.doSqlQuery(@"select column_name from information_schema.columns
                where table_schema = database() and table_name = 'mm50_d901_保健指導機関' and column_name = '提出機関番号'").Rows.Count;
        }

        [Fact]
        public void 提出機関番号の列が無ければ足し進み具合と結果を表示する()
        {
            mm40Database.doSqlExec(二人);
            Assert.Equal(0, 提出機関番号列());

            string output = Run("Shokai", "2024/04/01", "2025/03/31", "1", "テスト健保");

            Assert.Equal(1, 提出機関番号列());
            // One 作成 line is expected per person, between 開始 with the head count and 終了.
            Assert.Equal(new[] { "開始：2人", "作成：1件目", "作成：2件目", "終了", "結果：1" },
                Lines(output));

            // 二回目は列をそのままにする
            Run("Shokai", "2024/04/01", "2025/03/31", "1", "テスト健保");
            Assert.Equal(1, 提出機関番号列());
        }

        [Fact]
        public void 実施機関番号を指定すると全員を一つのフォルダに書き目次の送付先にする()
        {
            mm40Database.doSqlExec(二人);

            // The two people have different insurer numbers, yet passing 12345678 and 3 is
            // expected to put both in one folder. That folder is named with 12345678 and 3 and
            // sends to 12345678.
            Run("Shokai", "2024/04/01", "2025/03/31", "1", "テスト健保", "12345678", "3");

            string folder = Path.Combine(XmlDir, $"1310000009_12345678_{DateTime.Now:yyyyMMdd}3_2");
            Assert.Equal(new[] { folder }, Directory.GetDirectories(XmlDir));
            Assert.Equal(2, Directory.GetFiles(Path.Combine(folder, "data")).Length);
            var ix = XDocument.Load(Path.Combine(folder, "ix08_V08.xml"));
            Assert.Equal("12345678", Elements(Elements(ix, "receiver")[0], "id")[0].Attribute("extension").Value);
        }

        [Fact]
        public void 実施機関は一覧から取り医療保険者なら保険者名にする()
        {
            mm40Database.doSqlExec(二人);

            // Institution 1 is expected to report as 1310000009 under the insurer name passed to
            // Run. Institution 2 below reports as 1310000008 under its own name, テスト指導機関.
            Run("Shokai", "2024/04/01", "2025/03/31", "1", "テスト健保");
            var org = Elements(Doc("１００１"), "representedOrganization")[0];
            Assert.Equal("1310000009", Elements(org, "id")[0].Attribute("extension").Value);
            Assert.Equal("テスト健保", Elements(org, "name")[0].Value);
            Assert.Equal("tel:03-1111-2222", Elements(org, "telecom")[0].Attribute("value").Value);

            Directory.Delete(outDir, true);
            Run("Shokai", "2024/04/01", "2025/03/31", "2", "テスト健保");
            org = Elements(Doc("１００１"), "representedOrganization")[0];
            Assert.Equal("1310000008", Elements(org, "id")[0].Attribute("extension").Value);
            Assert.Equal("テスト指導機関", Elements(org, "name")[0].Value);

            // 保険者名の \ も SQL Server と同じく、ただの文字として名前に残る
            Directory.Delete(outDir, true);
            Run("Shokai", "2024/04/01", "2025/03/31", "1", @"テスト\健保");
            // The backslash is expected back as a full-width ＼ in the name.
            Assert.Equal("テスト＼健保", Elements(Elements(Doc("１００１"), "representedOrganization")[0], "name")[0].Value);
        }
    }
}
