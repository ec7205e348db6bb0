/*
 * Base class for xUnit tests against group 901. Its constructor recreates group 901's tables with
 * the structure of group 1's tables and seeds the institution data. Run calls Program.Main with
 * "901" and a per-instance temp folder while capturing standard output, and Dispose deletes that
 * folder. The remaining helpers find the XML files Main wrote and read the report code, section
 * codes and entry values from them. Derived tests insert their rows with the insert-prefix
 * constants before calling Run.
 */
using mm50PlgHgSheets;
using mm50simple;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Xunit;

// テストはどれも同じデータベース(団体 901)を使うので、並べて走らせない
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace mm50PlgHgSheets.Tests
{
    /// <summary>
    /// 団体 901 のテーブルを団体 1 と同じ形で作り直し、起動(Program.Main)を走らせて出力を読む
    /// </summary>
    public abstract class PlgTestBase : IDisposable
    {
        /// <summary>
        /// Each detail constant below appends its own column list and ") values " to this prefix,
        /// so a test adds only the tuples, ordered id, 保健指導id, 種別, 実施日, then that constant's
        /// columns.
        /// </summary>
        protected const string 明細 = "insert into [mm50_d901_保健指導明細] ([id], [保健指導id], [種別], [実施日], ";
        protected const string 初回 = 明細 + "[面接による支援の支援形態], [面接の実施者], [面接の実施時間], [保健指導コース名], [支援レベル], [計画上の実施回数]) values ";
        protected const string 継続 = 明細 + "[支援の支援形態], [支援の実施者], [支援の委託先保健指導機関番号], [支援の委託先保健指導機関名], [支援の実施時間], [支援のポイント]) values ";
        protected const string 中間 = 明細 + "[中間評価の支援形態], [中間評価時の実施者], [中間評価の実施時間], [中間評価のポイント], [中間評価時の腹囲], [中間評価時の体重], [中間評価時の生活習慣改善（栄養・食生活）], [中間評価時の生活習慣改善（身体活動）]) values ";
        protected const string 最終 = 明細 + "[評価の支援形態又は確認方法], [評価の実施者], [評価時の腹囲], [評価時の体重], [評価時の生活習慣改善（栄養・食生活）], [評価時の生活習慣改善（身体活動）], [実施上の実施回数], [実施上の実施回数（個別支援A）], [実施上の支援によるポイント（支援A)], [実施上の支援によるポイント（合計)], [支援の終了日]) values ";
        protected const string 途中終了 = 明細 + "[実施上の実施回数], [実施上の実施回数（個別支援A）], [実施上の支援によるポイント（支援A)], [実施上の支援によるポイント（合計)]) values ";
        // 健診：id, 個人番号, 記号, 番号, 利用券, 受診券, 受診券有効期限, カナ, 性別, 生年月日, 郵便番号, 保険者番号, 階層化
        protected const string 健診 = "insert into [mm50_d901_健診] values ";
        /// <summary>
        /// These two inserts name no columns, so their tuples must follow the full column order of
        /// the copied tables.
        /// </summary>
        protected const string 保健指導 = "insert into [mm50_d901_保健指導] values ";

        /// <summary>
        /// The "N" format gives 32 hex digits with no dashes, so each test instance gets its own
        /// folder.
        /// </summary>
        protected readonly string outDir = Path.Combine(Path.GetTempPath(), "mm50test_" + Guid.NewGuid().ToString("N"));

        protected PlgTestBase()
        {
            // Dropping and recreating the tables on every construction means each test starts with
            // empty tables. The 提出機関番号 column is removed from the copied institution table, so
            // each test starts without it.
            mm40Database.doSqlExec(@"
                drop table if exists [mm50_d901_健診], [mm50_d901_保健指導], [mm50_d901_保健指導明細], [mm50_d901_保健指導機関_v], [mm50_d901_保健指導機関];
                create table [mm50_d901_健診] like [mm50_d001_健診];
                create table [mm50_d901_保健指導] like [mm50_d001_保健指導];
                create table [mm50_d901_保健指導明細] like [mm50_d001_保健指導明細];
                create table [mm50_d901_保健指導機関_v] like [mm50_d001_保健指導機関_v];
                create table [mm50_d901_保健指導機関] like [mm50_d001_保健指導機関];
                alter table [mm50_d901_保健指導機関] drop column if exists [提出機関番号];
                insert into [mm50_d901_保健指導機関_v] values (1, '1310000009', '医療保険者'), (2, '1310000008', 'テスト指導機関');
                insert into [mm50_d901_保健指導機関] values ('テスト指導機関', '100-0009', '東京都港区1-1', '03-1111-2222');");
        }

        public void Dispose()
        {
            // The delete is recursive, so the xml subfolder and the log go with it.
            if (Directory.Exists(outDir)) Directory.Delete(outDir, true);
        }

        /// <summary>
        /// 起動を走らせ、標準出力を返す
        /// </summary>
        protected string Run(params string[] args)
        {
            // Console.Out is restored in finally, so a throwing Main or a failed assertion does
            // not leave later output going into this writer.
            TextWriter console = Console.Out;
            StringWriter sw = new StringWriter();
            Console.SetOut(sw);
            try
            {
                // "901" and outDir are put in front, so callers pass from 作成区分 onward. Five
                // arguments make the required seven, and fewer makes Main return 1 and fail this
                // assertion.
                Assert.Equal(0, Program.Main(new string[] { "901", outDir }.Concat(args).ToArray()));
            }
            finally
            {
                Console.SetOut(console);
            }
            return sw.ToString();
        }

        protected string XmlDir
        {
            // This matches the xml subfolder that Main appends to the output folder.
            get { return Path.Combine(outDir, "xml"); }
        }

        protected static string[] Lines(string text)
        {
            // Splitting on \n and trimming \r gives the same lines for CRLF and LF text. Blank
            // lines are dropped.
            return text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.TrimEnd('\r')).ToArray();
        }

        protected string[] Files(string pattern)
        {
            // All subfolders are searched, and sorting gives a fixed order between runs.
            return Directory.GetFiles(XmlDir, pattern, SearchOption.AllDirectories).OrderBy(f => f).ToArray();
        }

        protected string Log()
        {
            // The log file name is today's date as yyyyMMdd. An empty string means no log was
            // written.
            string path = Path.Combine(XmlDir, DateTime.Now.ToString("yyyyMMdd") + ".log");
            return File.Exists(path) ? File.ReadAllText(path, Encoding.Default) : "";
        }

        /// <summary>
        /// 被保険者証番号(全角)で人のXMLを探す。無ければ null
        /// </summary>
        protected XDocument Doc(string 証番号)
        {
            // Every g*.xml file is loaded. SingleOrDefault throws if two files carry the same
            // number.
            return Files("g*.xml").Select(f => XDocument.Load(f))
                .SingleOrDefault(d => Elements(d, "id").Any(e => (string)e.Attribute("root") == "1.2.392.200119.6.205" && (string)e.Attribute("extension") == 証番号));
        }

        protected static XElement[] Elements(XContainer d, string name)
        {
            // Elements are matched on their local name only, so XML namespaces do not matter. The
            // search covers all descendants, not just children.
            return d.Descendants().Where(e => e.Name.LocalName == name).ToArray();
        }

        /// <summary>
        /// 報告区分(ClinicalDocument の code)
        /// </summary>
        protected static string 報告区分(XDocument d)
        {
            // Only direct children of the root are searched, so a nested code element is not
            // taken.
            return (string)d.Root.Elements().First(e => e.Name.LocalName == "code").Attribute("code");
        }

        protected static string[] Sections(XDocument d)
        {
            // Each section gives the code attribute of its first child element, or null if that
            // element has no code.
            return Elements(d, "section").Select(s => (string)s.Elements().First().Attribute("code")).ToArray();
        }

        /// <summary>
        /// エントリーコードの値(value の value か文字、effectiveTime の width)。無ければ null
        /// </summary>
        protected static string Entry(XContainer d, string entryCode)
        {
            // The first observation with a code element holding entryCode anywhere below it is
            // chosen.
            XElement obs = Elements(d, "observation").FirstOrDefault(o => Elements(o, "code").Any(c => (string)c.Attribute("code") == entryCode));
            if (obs == null) return null;
            // value elements come before width elements, and First throws if the observation has
            // neither.
            XElement v = Elements(obs, "value").Concat(Elements(obs, "width")).First();
            // The value attribute is tried first, then the code attribute, then the element's
            // text.
            return (string)v.Attribute("value") ?? (string)v.Attribute("code") ?? v.Value;
        }
    }
}
