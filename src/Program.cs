/*
 * Builds a group (mm団体) and a report XML engine (mmHgXmlEng) from the command-line arguments, adds
 * the 提出機関番号 column when the existence query returns no rows, and then runs the engine's doCreate
 * into the xml subfolder of the output folder, printing progress from its events. Fewer than seven
 * arguments print the usage line and return 1. Otherwise it returns 0, and any bad number or date
 * throws out of Main instead.
 */
using mm50simple;
using System;

namespace mm50PlgHgSheets
{
    /// <summary>
    /// 起動：本体プログラムとダイアログの代わりに、コマンドラインの値でXMLを作成する
    /// 団体ID 出力先フォルダ 作成区分(Shokai|TwoKaime|Ikkatsu) 期間開始 期間終了 指導機関ID 保険者名 [実施機関番号 [作成回数]]
    /// </summary>
    class Program
    {
        internal static int Main(string[] args)
        {
            if (args.Length < 7)
            {
                Console.Error.WriteLine("使い方: 団体ID 出力先フォルダ 作成区分(Shokai|TwoKaime|Ikkatsu) 期間開始 期間終了 指導機関ID 保険者名 [実施機関番号 [作成回数]]");
                return 1;
            }

            mm団体 dn = new mm団体 { id = int.Parse(args[0]), 出力先フォルダ = args[1] };

            //提出機関番号の列が無ければ作る
            if (mm40Database.doSqlQuery(mmXmlEng.sqlExists提出機関番号Col(dn)).Rows.Count == 0)
            {
                mm40Database.doSqlExec(mmXmlEng.sqlAdd提出機関番号(dn));
            }

            DateTime fromDate = DateTime.Parse(args[3]);
            DateTime toDate = DateTime.Parse(args[4]);
            // The two dates are set both as mmFromDate/mmToDate and as mm期間_start/mm期間_end, so
            // both pairs always hold the same period.
            mmHgXmlEng eng = new mmHgXmlEng
            {
                mmActive団体 = dn,
                createType = (CreteType)Enum.Parse(typeof(CreteType), args[2]),
                mmFromDate = fromDate,
                mmToDate = toDate,
                mm期間_start = fromDate,
                mm期間_end = toDate,
                mm指導機関ID = long.Parse(args[5]),
                mm保険者名 = args[6]
            };
            // The optional arguments are positional, so a create count (args[8]) can only be given
            // together with an institution number (args[7]).
            if (args.Length > 7) eng.mmKikanNo = args[7];
            if (args.Length > 8) eng.mmCreateCount = int.Parse(args[8]);

            eng.OnStart += (sender, count) => Console.WriteLine($"開始：{count}人");
            // The handler prints the received count plus one, so a count of 0 prints 1件目.
            eng.OnProcess += (sender, count) => Console.WriteLine($"作成：{count + 1}件目");
            eng.OnEnd += (sender, count) => Console.WriteLine("終了");

            // The path is the output folder followed by \xml\, so "C:\out" gives "C:\out\xml\".
            Console.WriteLine($"結果：{eng.doCreate(dn.出力先フォルダ + @"\xml\")}");
            return 0;
        }
    }
}
