/*
 * Builds one HL7 CDA ClinicalDocument XML file for each person found by the report queries, and
 * groups the files into one folder per insurer number. doCreate drives the run. GetShienData first
 * merges rows from every category query into one info dictionary per person. For each person, the
 * category queries are then rerun with a filter built from that person's key columns, and a report
 * category code is chosen from which categories returned rows. The header, participant and section
 * builders then append elements to the shared doc field. Because every builder creates its nodes
 * through doc, CreateHeader, which replaces doc, has to run first for each person. Check failures
 * and duplicates go to a dated log file, and after all people are written an index file and a
 * submission file are made for each insurer folder.
 */
using mm50simple;
using mm50simpleHg;
using mm50Toolbox;
using mm50Plugins;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace mm50PlgHgSheets
{
    class mmHgXmlEng : mmXmlEng
    {
        /// <summary>
        /// Person key columns: each key is the alias under which GetAddCol selects the SQL
        /// expression given as its value. GetInfoKeyString joins these values to merge rows into
        /// one person, and GetWhere turns the non-empty ones into equality conditions. A column
        /// added here therefore becomes part of both the person identity and the per-person filter.
        /// </summary>
        private Dictionary<string, string> COMMON_KEY_DIC = new Dictionary<string, string>()
        {
            {"tmp_被保険者証番号" ,"dbo.mm全角数字(mm.[個人_被保険者証等番号])" },
            {"tmp_利用券整理番号" ,"mm.[個人_利用券整理番号]" },
            {"tmp_個人番号" ,"mm.[個人番号]" },
            {"tmp_氏名カナ" ,"mm.[個人_名前カナ]" },
            {"tmp_性別" ,"mm.[個人_性別]" },
            {"tmp_生年月日" ,"mm.[個人_生年月日]" }
        };

        /// <summary>
        /// Extra columns selected with every row and copied into the info dictionary, but not used
        /// to identify the person. tmp_支援L maps 階層化_ステップ４ values 1 and 2 to themselves and any
        /// other value to NULL. Such a row later reads as "" and matches neither the "1" nor the
        /// "2" tests in doCreate and CheckData.
        /// </summary>
        private Dictionary<string, string> COMMON_TMP_DIC = new Dictionary<string, string>()
        {
            {"tmp_郵便番号" ,"mm.[個人_郵便番号]" },
            {"tmp_保険者番号" ,"mm.[個人_保険者番号]" },
            {"tmp_支援L" ,"case mm.[階層化_ステップ４] when 1 then 1 when 2 then 2 end"},
            {"tmp_被保険者証記号" ,"mm.[個人_被保険者証等記号]" },
            {"tmp_受診券整理番号" ,"mm.[個人_受診券整理番号]" },
            {"tmp_受診券有効期限" ,"mm.[個人_受診券有効期限]" },
            {"tmp_実施日" ,"ms.[実施日]" }
        };

        /// <summary>
        /// Period filters for the categories named in each key array. getSql fills {0} with the
        /// person filter, {1} with "and" only when that filter is non-empty, and {2} and {3} with
        /// mmFromDate and mmToDate. Array keys compare by reference, so this dictionary is only
        /// enumerated, never looked up. 継続Ａ and 継続Ｂ rows also pass when 中断日 is null.
        /// </summary>
        private Dictionary<string[], string> WHERE_DIC = new Dictionary<string[], string>()
        {
            {new string[]{ "初回","最終"}, "{0} {1} ms.実施日 between '{2}' and '{3}'"},
            {new string[]{ "継続Ａ","継続Ｂ"},"{0} {1} (ts.中断日 is null OR ts.中断日 between '{2}' and '{3}')"},
            {new string[]{ "途中終了"}, "{0} {1} ts.中断日 between '{2}' and '{3}'"}
        };

        /// <summary>
        /// Report category codes returned by GetHokokuKbnCode and written into the header code
        /// element; the meaning of each is set by the precedence in that method.
        /// </summary>
        const string HOKOKU_KBN_START = "21";

        const string HOKOKU_KBN_END = "22";

        const string HOKOKU_KBN_INTERIM = "23";

        /// <summary>
        /// The fallback code when no other case applies; doCreate writes no file for a person with
        /// this code in any run type.
        /// </summary>
        const string HOKOKU_KBN_OTHER = "24";

        /// <summary>
        /// Shared signature of the three progress events. count is the number of merged people for
        /// OnStart, the zero-based index of the file just saved for OnProcess, and 0 for OnEnd.
        /// </summary>
        public delegate void ProcessEventHandler(object sender, int count);

        /// <summary>
        /// Raised once, after the person data is gathered and before any file is built.
        /// </summary>
        public event ProcessEventHandler OnStart;

        /// <summary>
        /// Raised after each file is saved; people skipped by the run-type rules do not raise it.
        /// </summary>
        public event ProcessEventHandler OnProcess;

        /// <summary>
        /// Raised after the per-insurer index and submission files are made.
        /// </summary>
        public event ProcessEventHandler OnEnd;

        /// <summary>
        /// seq is zero-based and the file name is one-based. For example, seq 0, institution "123"
        /// created on 2024-04-01 gives g000000012320240401 02 000001.xml, without the space. The
        /// date is createDate, as in the index.
        /// </summary>
        protected string GetXmlFileName(int seq, string kikanId)
        {
            // g{10桁の機関番号}{8桁の作成日:yyyyMMdd}02{6桁（6桁の連番）}.xml
            return string.Format("g{0}{1:yyyyMMdd}02{2:D6}.xml", kikanId.PadLeft(10, '0'), createDate, seq + 1);
        }

        /// <summary>
        /// ClinicalDocument　に関わる項目を作成
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        protected XmlElement CreateHeader(string code)
        {
            // Each call starts a new document and stores it in the shared doc field. Every element
            // created later through doc for this person belongs to that document, so this has to
            // run before any other builder in the loop.
            doc = new XmlDocument();
            //<? xml version = "1.0" encoding = "UTF-8" ?>
            doc.AppendChild(doc.CreateXmlDeclaration("1.0", "UTF-8", null));

            //< ClinicalDocument xmlns = "urn:hl7-org:v3" xmlns:xsi = "http://www.w3.org/2001/XMLSchema-instance" xsi:schemaLocation = "urn:hl7-org:v3 ../XSD/hg08_V08.xsd" >
            XmlElement clinicalDocument = doc.CreateElement("ClinicalDocument");
            clinicalDocument.SetAttribute("xmlns", "urn:hl7-org:v3");
            clinicalDocument.SetAttribute("xmlns:xsi", NAME_SPACE);
            // The three-argument overload places schemaLocation in the NAME_SPACE namespace
            // instead of leaving it unqualified, matching the xsi declaration on the line above.
            clinicalDocument.SetAttribute("schemaLocation", NAME_SPACE, "urn:hl7-org:v3 ../XSD/hg08_V08.xsd");

            //<typeId extension = "POCD_HD000040" root = "2.16.840.1.113883.1.3" />
            AppendChild(clinicalDocument, CreateID("POCD_HD000040", "2.16.840.1.113883.1.3", "typeId"));

            //<id nullFlavor = "NI" />
            AppendChild(clinicalDocument, CreateNullID("NI"));

            //< code code = "021" codeSystem = "1.2.392.200119.6.1001" />
            AppendChild(clinicalDocument, CreateCodeSystem(code, "1.2.392.200119.6.1001"));

            //< effectiveTime value = "20080401" />
            AppendChild(clinicalDocument, CreateEffectiveTime(createDate));

            // < confidentialityCode code="N" codeSystem="2.16.840.1.113883.5.25"  />
            AppendChild(clinicalDocument, CreateCodeSystem("N", "2.16.840.1.113883.5.25", "confidentialityCode"));

            // The root is returned unattached; doCreate appends it to doc only after all of its
            // children are built.
            return clinicalDocument;
        }

        /// <summary>
        /// XML作成
        /// </summary>
        /// <param name="xmlPath"></param>
        /// <returns></returns>
        public int doCreate(string xmlPath = @"c:\xml\data")
        {
            // Per insurer number: how many files have been written so far, which is also the next
            // zero-based sequence, and the folder chosen when that insurer's first file was
            // written. Both dictionaries use the same keys and are walked together after the loop.
            Dictionary<string, int> pIxSeqDic = new Dictionary<string, int>();
            Dictionary<string, string> pIxFolderDic = new Dictionary<string, string>();

            // Returns the institution number used in file names, folders and the represented
            // organization, and its name through the out parameter.
            string mmJissiKikan = GetJissiKikan(out string mmJissiKikanName);

            mmHgEng報告データ作成 mmEngHg = new mmHgEng報告データ作成() {
                mm健診年度 = mm健診年度,
                mmActive団体 = mmActive団体,
                mm期間_start = mm期間_start,
                mm期間_end = mm期間_end,
                mm指導機関ID = mm指導機関ID,
                mm保険者名 = mm保険者名
            };
            // doInit is called on the copied settings before GetShienData and the per-person
            // queries use this engine.
            mmEngHg.doInit();

            Dictionary<string, Dictionary<string, object>> dataDic = GetShienData(mmEngHg);

            // The count is the number of merged people. It can exceed the number of files, because
            // the loop skips some people.
            OnStart?.Invoke(this, dataDic.Count);

            string logPath = mmActive団体.出力先フォルダ +  @"\xml\";
            Directory.CreateDirectory(logPath);
            LogFile = logPath + DateTime.Now.ToString("yyyyMMdd") + ".log";
            // Deleting after the directory exists clears today's log, so a second run on the same
            // day starts with an empty log; File.Delete raises no error when the file is absent.
            File.Delete(LogFile);

            //チェック対象者のみ有効
            CheckInfoDuplicate(dataDic);

            // Starts at -1 and is raised before each written file, so it is the zero-based index
            // of the current file for OnProcess. The method returns one less than the number of
            // files written, or -1 when none are written.
            int xmlCount = -1;

            foreach (Dictionary<string, object> infoDic in dataDic.Values)
            {

                // kenpoMode is a static field on mmXmlEng, shared by every instance, and is reset
                // here for each person. CreateCDAShukei reads it while building this person's
                // summary.
                mmXmlEng.kenpoMode = IsKyokaiKenpo(infoDic["tmp_保険者番号"].ToString());

                // The person filter from GetWhere is combined into every category query, so the
                // tables below hold only this person's rows. getSql also applies the period
                // filters and the run-type blanking.
                Dictionary<string, string> erabDic = getSql(mmEngHg, GetWhere(infoDic));

                // A category blanked by getSql for this run type has an empty query, and
                // doSqlQuery returns an empty table for it without querying the database.
                DataTable dt521 = doSqlQuery(erabDic["初回"]);
                DataTable dt522A = doSqlQuery(erabDic["継続Ａ"]);
                DataTable dt522B = doSqlQuery(erabDic["継続Ｂ"]);
                DataTable dt524 = doSqlQuery(erabDic["中間"]);
                DataTable dt525 = doSqlQuery(erabDic["最終"]);
                DataTable dtTochuEnd = doSqlQuery(erabDic["途中終了"]);

                // The tables are passed as 継続Ａ, 継続Ｂ, 途中終了, and a date found in a later table
                // replaces one found in an earlier table.
                string tochuShuryoDate = GetTochuShuryoDate(dt522A, dt522B, dtTochuEnd);

                // The category decides which people are skipped below, which sections are left
                // out, and the header code.
                string code = GetHokokuKbnCode(dt521, dt522A, dt522B, dt524, dt525, tochuShuryoDate);

                // && binds tighter than ||, so this skips code 24 in every run type and code 21
                // only in Ikkatsu runs. A skipped person gets no file, no sequence number and no
                // OnProcess event.
                if (createType.Equals(CreteType.Ikkatsu) &&
                    code.Equals(HOKOKU_KBN_START) ||
                    code.Equals(HOKOKU_KBN_OTHER))
                {
                    continue;
                }

                // In TwoKaime runs, no interim-category file is written for people whose 支援L is 2.
                if (createType.Equals(CreteType.TwoKaime) &&
                    code.Equals(HOKOKU_KBN_INTERIM) &&
                    infoDic["tmp_支援L"].ToString().Equals("2"))
                {
                    continue;
                }

                // Raised only for people who will get a file, after both skip rules.
                xmlCount += 1;

                // The boolean result is not used here: failed checks write to the log, and the
                // file is still built and saved.
                CheckData(infoDic, dt521, dt522A, dt522B, dt524, dt525, dtTochuEnd, tochuShuryoDate, code);

                // Must come before every other builder call for this person, because it replaces
                // doc. rep on the next line is created in the new document for the same reason.
                XmlElement clinicalDocument = CreateHeader(code);
                //受信者：代表者の組織（※行政機関）
                XmlElement rep = CreateRepresentedOrganization(mmJissiKikan, mmJissiKikanName, true);

                AppendChild(clinicalDocument, CreateRecordTarget(infoDic));
                // rep itself is never attached. A node can have only one parent, so author and
                // documentationOf each receive a deep clone.
                AppendChild(clinicalDocument, CreateAuthor(rep.CloneNode(true)));
                AppendChild(clinicalDocument, CreateCustodian());
                // Called twice: first for the 受診券 participant with functionCode 1, then for the
                // 利用券 participant with functionCode 2.
                AppendChild(clinicalDocument, CreateParticipant(infoDic));
                AppendChild(clinicalDocument, CreateParticipant(infoDic, false));
                AppendChild(clinicalDocument, CreateDocumentationOf(infoDic, rep.CloneNode(true)));

                XmlElement component = doc.CreateElement("component");
                XmlElement structuredBody = doc.CreateElement("structuredBody");

                // Builders return null when their table is empty. AppendChild then leaves the
                // section out, with the label naming it.
                AppendChild(structuredBody, CreateCDACommon(dt521), "CDAセクション（共通）");
                // Both the common and initial-interview sections read only the first row of the
                // initial table.
                AppendChild(structuredBody, CreateCDAShokai(dt521), "CDAセクション（初回面接実施情報）");

                // For an interim report whose 継続Ａ data is one row with zero points, the
                // continuing-support section is left out. Any 継続Ｂ rows are then left out too.
                if (!(code.Equals(HOKOKU_KBN_INTERIM) &&
                    dt522A.Rows.Count == 1 &&
                    dt522A.Rows[0]["支援のポイント"].Equals(0)))
                {
                    AppendChild(structuredBody, CreateCDAShien(dt522A.Rows, dt522B.Rows), "CDAセクション（継続支援情報）");
                }

                AppendChild(structuredBody, CreateCDAChukan(dt524.Rows), "CDAセクション（中間評価情報）");
                AppendChild(structuredBody, CreateCDASaishu(dt525.Rows), "CDAセクション（最終評価)");

                // Only level 1 people get the plan summary section. tmp_支援L is otherwise "2" or
                // "", following its CASE expression.
                if (infoDic["tmp_支援L"].ToString().Equals("1"))
                {

                    if (code.Equals(HOKOKU_KBN_INTERIM))
                    {
                        // An interim person without final-evaluation rows gets the 途中終了_実施回数
                        // results in place of dt525, so the summary takes its achieved counts from
                        // there. The single zero-point 継続Ａ case keeps the empty table.
                        if (dt525.Rows.Count == 0)
                        { //最終評価データがない

                            //初回面接のみでポイント0の途中終了データ以外を取得
                            if (!(dt522A.Rows.Count == 1 &&
                                   dt522A.Rows[0]["支援のポイント"].Equals(0)))
                            {
                                dt525 = doSqlQuery(erabDic["途中終了_実施回数"]);
                            }
                        }
                    }

                    // Receives dt525 as possibly replaced above; the tochuShuryoDate it also gets
                    // decides which value is written for the interruption item.
                    AppendChild(structuredBody, CreateCDAShukei(dt521, dt525, tochuShuryoDate), "CDAセクション（計画集計情報）");
                }

                AppendChild(component, structuredBody);
                AppendChild(clinicalDocument, component);
                // The root is attached last, and doc is saved below while it still holds this
                // person's document.
                doc.AppendChild(clinicalDocument);

                int Seq = 0;

                //保健者別にフォルダにまとめる

                string hokenNo = ConvHokenNo(infoDic, mmKikanNo);

                // The first file of an insurer fixes its folder from this person's data, and later
                // people with the same insurer number reuse it. Example: three people of one
                // insurer get Seq 0, 1 and 2, file names ending 000001, 000002 and 000003, and a
                // final count of 3.
                if (pIxSeqDic.ContainsKey(hokenNo))
                {
                    Seq = pIxSeqDic[hokenNo];
                }
                else
                {
                    pIxSeqDic[hokenNo] = 0;
                    // The folder is xmlPath joined directly with GetXmlFolderName's result and a
                    // trailing data folder; no separator is added here.
                    pIxFolderDic[hokenNo] = xmlPath + GetXmlFolderName(mmJissiKikan, infoDic) + @"\data\";
                }

                // After this line the count equals the number of files for this insurer, which the
                // index and submission writers receive after the loop.
                pIxSeqDic[hokenNo] = Seq + 1;
                string xmlFolder = pIxFolderDic[hokenNo];

                // Creates missing folders along the path and does nothing when the folder already
                // exists.
                Directory.CreateDirectory(xmlFolder);
                // A file with the same name is overwritten. Because the name includes createDate,
                // rerunning with the same date replaces the earlier files.
                doc.Save(xmlFolder + GetXmlFileName(Seq, mmJissiKikan));

                OnProcess?.Invoke(this, xmlCount);
            }

            // Runs once for each insurer folder, after every person file exists, with that
            // insurer's final file count.
            foreach (string hokenNo in pIxSeqDic.Keys)
            {
                // Each writer gets this run's createDate, so the dates in the index and submission
                // files match the person file names.
                mmIxXmlEng mmIxEng = new mmIxXmlEng { createDate = createDate };
                //健診ファイル目次作成
                mmIxEng.doCreate(pIxFolderDic[hokenNo], mmJissiKikan, hokenNo, pIxSeqDic[hokenNo]);

                //健診支払等審査委員会提出管理票ファイル作成(XML)
                mmSuXmlEng mmSuEng = new mmSuXmlEng { createDate = createDate };
                mmSuEng.doCreate(pIxFolderDic[hokenNo], pIxSeqDic[hokenNo]);
            }

            OnEnd?.Invoke(this, 0);

            // One less than the number of files saved, as set up at the start.
            return xmlCount;
        }

        /// <summary>
        /// Returns the key names followed by the extra names, the order in which GetAddCol selects
        /// them. GetShienData copies exactly these columns from each row.
        /// </summary>
        private List<string> GetFields()
        {
            List<string> fields = COMMON_KEY_DIC.Keys.ToList<string>();
            fields.AddRange(COMMON_TMP_DIC.Keys.ToList<string>());

            return fields;
        }

        /// <summary>
        /// Joins the key column values with no separator; a DBNull value appends as an empty
        /// string. Example: card number "123", 利用券整理番号 "A1" and the other keys empty give "123A1".
        /// </summary>
        private string GetInfoKeyString(DataRow row)
        {
            StringBuilder stb = new StringBuilder();
            foreach(string key in COMMON_KEY_DIC.Keys)
            {
                stb.Append(row[key]);
            }
            return stb.ToString();
        }

        /// <summary>
        /// 初回面接・継続支援・最終面接のデータを取得し、
        /// 受診券整理番号と保険者番号が同じものを１つだけにして最新実施日を　"tmp_実施日"に保存する
        /// </summary>
        /// <param name="mmEngHg"></param>
        /// <returns></returns>
        private Dictionary<string,Dictionary<string,object>> GetShienData(mmHgEng報告データ作成 mmEngHg)
        {
            // Keyed by GetInfoKeyString. Each value holds the GetFields columns from the first row
            // seen for that person, plus the latest 実施日.
            Dictionary<string, Dictionary<string, object>> dataDic = new Dictionary<string, Dictionary<string, object>>();

            Dictionary<string, object> infoDic = null;

            // Called without a person filter, so the queries return every person. The run-type
            // blanking in getSql still applies, so blanked categories add nobody.
            Dictionary<string, string> erabDic = getSql(mmEngHg);

            //検索項目を保存
            List<string> fields = GetFields();

            DataTable dt = null;

            string keyString = "";
            // Walks every query text, including 中間 and 途中終了_実施回数, so a person with rows in any
            // category is included.
            foreach (string s in erabDic.Values)
            {
                dt = doSqlQuery(s);
                if (dt.Rows.Count == 0)
                {
                    continue;
                }
                foreach(DataRow row in dt.Rows)
                {

                    //データを保存するキー
                    keyString = GetInfoKeyString(row);

                    //データの確認
                    if (dataDic.ContainsKey(keyString))
                    {
                        // Only tmp_実施日 is updated from later rows; the other columns keep the
                        // first row's values. Both sides are cast to DateTime, so this column has
                        // to hold a date in every row. A later date replaces the stored one, and
                        // an earlier date is ignored.
                        infoDic = dataDic[keyString];
                        //データが新しい場合、保存しているデータの実施日を更新
                        if((DateTime)infoDic["tmp_実施日"] < (DateTime)row["tmp_実施日"])
                        {
                            infoDic["tmp_実施日"] = row["tmp_実施日"];
                        }
                        continue;
                    }
                    //保存データを初期化
                    infoDic = new Dictionary<string, object>();

                    //フィールドに対象になる情報以外は保存しない
                    foreach (string field in fields)
                    {
                        // Values are copied as read, so DBNull stays DBNull and later reads as ""
                        // through ToString.
                        infoDic.Add(field, row[field]);
                    }

                    dataDic.Add(keyString, infoDic);
                }
            }
            return dataDic;
        }

        /// <summary>
        /// Logs people who share both 被保険者証番号 and 利用券整理番号 but differ in another key column; rows
        /// with identical key columns were already merged in GetShienData. Only the second and
        /// later holders are logged, and nobody is removed, so files are still written for all of
        /// them.
        /// </summary>
        private void CheckInfoDuplicate(Dictionary<string, Dictionary<string, object>> dataDic)
        {
            string[] keys = new string[] { "tmp_被保険者証番号", "tmp_利用券整理番号" };

            // Only the keys matter; the stored value is never read.
            Dictionary<string,bool> checkDic = new Dictionary<string, bool>();
            foreach (Dictionary<string, object> infoDic in dataDic.Values)
            {
                StringBuilder stb = new StringBuilder();
                foreach (string key in keys)
                {
                    stb.Append(infoDic[key]);
                }
                // The two values are joined with no separator, the same way GetInfoKeyString forms
                // its key.
                if (checkDic.ContainsKey(stb.ToString()))
                {
                    WriteErrorLog(infoDic, "方", "複数人存在しています。");
                    continue;
                }
                checkDic.Add(stb.ToString(), false);
            }
        }

        //初回面接の割り当て番号はそろってないため、保健指導の番号のみ使用する
        private string GetWhere(Dictionary<string, object> infoDic)
        {
            // Builds one condition per non-empty key column, comparing the same SQL expression
            // that produced the stored value, so the formats match. Example: card number "123" and
            // 個人番号 "9" with the rest empty give dbo.mm全角数字(mm.[個人_被保険者証等番号]) = '123' and mm.[個人番号]
            // = '9'.
            StringBuilder stb = new StringBuilder();
            string strVal = "";
            foreach (KeyValuePair<string, string> rstPair in COMMON_KEY_DIC)
            {
                strVal = infoDic[rstPair.Key].ToString();

                // An empty key adds no condition. When every key is empty, the result is "" and
                // getSql builds the queries without a person filter.
                if (strVal.Length == 0)
                {   //フィールドが空白の場合はスルー
                    continue;
                }
                // " and " is placed only between conditions, never before the first one.
                if (stb.Length > 0)
                {
                    stb.Append(" and ");
                }
                // Single quotes are doubled, so a value ab'c is written as 'ab''c' and stays
                // inside the literal.
                stb.Append(string.Format("{0} = '{1}'", rstPair.Value, strVal.Replace("'", "''")));
            }
            return stb.ToString();
        }

        /// <summary>
        /// Produces a select-list fragment in which every entry starts with a comma. Example:
        /// ",mm.[個人番号] [tmp_個人番号]". The alias is the dictionary key, which is why rows can be read
        /// by the tmp_ names in GetShienData and CheckData.
        /// </summary>
        private string GetAddCol()
        {
            StringBuilder stb = new StringBuilder();
            List<Dictionary<string, string>> colDicList = new List<Dictionary<string, string>>();

            colDicList.Add(COMMON_KEY_DIC);
            colDicList.Add(COMMON_TMP_DIC);

            foreach (Dictionary<string, string> colDic in colDicList)
            {
                foreach (KeyValuePair<string, string> rstPair in colDic)
                {
                    stb.Append(string.Format(",{0} [{1}]", rstPair.Value, rstPair.Key));
                }
            }
            return stb.ToString();
        }

        /// <summary>
        /// Builds the patient part from the info dictionary: insurer number, card mark and number
        /// as ids, the postal code, the name in wide characters, sex and birth date.
        /// </summary>
        private XmlElement CreateRecordTarget(Dictionary<string,object> infoDic)
        {
            XmlElement recordTarget = doc.CreateElement("recordTarget");
            XmlElement patientRole = doc.CreateElement("patientRole");
            AppendChild(recordTarget, patientRole);
            //保険者番号
            AppendChild(patientRole, CreateID(ConvHokenNo(infoDic), "1.2.392.200119.6.101"), "保険者番号");
            //被保険者証記号
            AppendChild(patientRole, CreateID(infoDic["tmp_被保険者証記号"].ToString(), "1.2.392.200119.6.204"), "被保険者証等記号");
            //被保険者証番号
            AppendChild(patientRole, CreateID(infoDic["tmp_被保険者証番号"].ToString(), "1.2.392.200119.6.205"), "被保険者証等番号");

            XmlElement addr = doc.CreateElement("addr");
            XmlElement postalCode = doc.CreateElement("postalCode");
            postalCode.InnerText = infoDic["tmp_郵便番号"].ToString();
            AppendChild(addr, postalCode);
            AppendChild(patientRole, addr);

            XmlElement patient = doc.CreateElement("patient");
            XmlElement name = doc.CreateElement("name");
            name.InnerText = StrConvWide(infoDic["tmp_氏名カナ"].ToString());
            AppendChild(patient, name);
            // The sex value is written as the code unchanged, under administrativeGenderCode.
            AppendChild(patient, CreateCodeSystem(infoDic["tmp_性別"].ToString(), "1.2.392.200119.6.1104", "administrativeGenderCode"));
            XmlElement birthTime = doc.CreateElement("birthTime");
            // A missing birth date is left out of value, and CheckData logs it.
            if (!infoDic["tmp_生年月日"].ToString().Equals(""))
                birthTime.SetAttribute("value", ((DateTime)infoDic["tmp_生年月日"]).ToString("yyyyMMdd"));
            AppendChild(patient, birthTime);
            AppendChild(patientRole, patient);

            AppendChild(recordTarget, patientRole);

            return recordTarget;
        }

        //作成者
        private XmlElement CreateAuthor(XmlNode represented)
        {
            // The author time is createDate, the same date as the header effectiveTime.
            XmlElement author = doc.CreateElement("author");
            XmlElement time = doc.CreateElement("time");
            time.SetAttribute("value", createDate.ToString("yyyyMMdd"));
            AppendChild(author, time);

            XmlElement assignedAuthor = doc.CreateElement("assignedAuthor");
            AppendChild(assignedAuthor, CreateNullID());
            AppendChild(author, assignedAuthor);

            // represented is the clone passed by doCreate, which carries the phone number and
            // address looked up by CreateRepresentedOrganization.
            AppendChild(assignedAuthor, represented);

            AppendChild(author, assignedAuthor);

            return author;
        }

        /// <summary>
        /// The custodian carries only a null-flavored id, with the default NI flavor, and no
        /// organization data.
        /// </summary>
        private XmlElement CreateCustodian()
        {
            XmlElement custodian = doc.CreateElement("custodian");

            XmlElement assignedCustodian = doc.CreateElement("assignedCustodian");
            XmlElement representedCustodianOrganization = doc.CreateElement("representedCustodianOrganization");

            AppendChild(representedCustodianOrganization, CreateNullID());
            AppendChild(assignedCustodian, representedCustodianOrganization);

            AppendChild(custodian, assignedCustodian);

            return custodian;
        }

        /// <summary>
        /// jushin true builds the 受診券 participant and false the 利用券 participant; the flag picks the
        /// function code, the number column and the id root.
        /// </summary>
        private XmlElement CreateParticipant(Dictionary<string, object> infoDic, bool jushin = true)
        {
            XmlElement participant = doc.CreateElement("participant");
            participant.SetAttribute("typeCode", "HLD");

            AppendChild(participant, CreateCodeSystem((jushin) ? "1" : "2", "1.2.392.200119.6.208", "functionCode"));

            // The expiry time is written only for the 受診券 participant, and only when the date is
            // present; an empty value reads as "".
            if (jushin && !infoDic["tmp_受診券有効期限"].ToString().Equals(""))
            {
                XmlElement time = doc.CreateElement("time");
                XmlElement high = doc.CreateElement("high");
                high.SetAttribute("value", ((DateTime)infoDic["tmp_受診券有効期限"]).ToString("yyyyMMdd"));
                AppendChild(time, high);
                AppendChild(participant, time, "受診券有効期限");
            }

            XmlElement associatedEntity = doc.CreateElement("associatedEntity");
            associatedEntity.SetAttribute("classCode", "IDENT");

            // The id root is the fixed prefix with the insurer number appended directly, with no
            // separator, so each insurer gets its own root.
            AppendChild(associatedEntity, CreateID(infoDic[jushin ? "tmp_受診券整理番号" : "tmp_利用券整理番号"].ToString(),
                                                    (jushin ? "1.2.392.200119.6.209.1" : "1.2.392.200119.6.210.1") + ConvHokenNo(infoDic)));

            XmlElement scopingOrganization = doc.CreateElement("scopingOrganization");
            //作成権限のある保険者
            AppendChild(scopingOrganization, CreateID(ConvHokenNo(infoDic), "1.2.392.200119.6.101"));
            AppendChild(associatedEntity, scopingOrganization);

            AppendChild(participant, associatedEntity, ((jushin) ? "受診券整理番号" : "利用券整理番号"));

            return participant;
        }

        private XmlElement CreateDocumentationOf(Dictionary<string, object> infoDic, XmlNode represented)
        {
            XmlElement documentationOf = doc.CreateElement("documentationOf");
            XmlElement serviceEvent = doc.CreateElement("serviceEvent");
            //実績情報区分
            XmlElement infoClassCode = CreateCodeSystem("100", "1.2.392.200119.6.1002");
            infoClassCode.SetAttribute("displayName", "特定保健指導");
            AppendChild(serviceEvent, infoClassCode);

            //実施日
            AppendChild(serviceEvent, CreateEffectiveTime((DateTime)infoDic["tmp_実施日"]));

            XmlElement performer = doc.CreateElement("performer");
            performer.SetAttribute("typeCode", "PRF");
            XmlElement assignedEntity = doc.CreateElement("assignedEntity");
            AppendChild(assignedEntity, CreateNullID());
            AppendChild(assignedEntity, represented);
            AppendChild(performer, assignedEntity);
            AppendChild(serviceEvent, performer);

            AppendChild(documentationOf, serviceEvent, "特定保健指導");

            return documentationOf;
        }

        /// <summary>
        /// Reads only the first row of the initial table; returns null for an empty table so the
        /// section is left out.
        /// </summary>
        private XmlElement CreateCDACommon(DataTable dt)
        {
            if (dt.Rows.Count == 0)
                return null;

            DataRow row = dt.Rows[0];

            XmlElement component = doc.CreateElement("component");
            XmlElement section = doc.CreateElement("section");
            AppendChild(section, CreateCodeSystem("90010", "1.2.392.200119.6.1010"));

            XmlElement text = doc.CreateElement("text");

            XmlElement list = doc.CreateElement("list");

            XmlElement item = doc.CreateElement("item");
            item.InnerText = StrConvWide(row["保健指導コース名"].ToString());
            AppendChild(list, item);
            AppendChild(text, list);
            AppendChild(section, text);

            XmlElement entry = doc.CreateElement("entry");
            XmlElement act = doc.CreateElement("act");
            act.SetAttribute("classCode", "ACT");
            act.SetAttribute("moodCode", "EVN");
            AppendChild(act, CreateNullID("NA", "code")); //コード不明

            // Each item code selects what EntryRelationshipData reads from the row and builds; a
            // returned element is appended under the act.
            AppendChild(act, EntryRelationshipData.GetInstance().CreateElement(doc, row, "1020000001", bPrefix: false));
            AppendChild(act, EntryRelationshipData.GetInstance().CreateElement(doc, row, "1020000002", bPrefix: false));
            AppendChild(act, EntryRelationshipData.GetInstance().CreateElement(doc, row, "1020000003", bPrefix: false));

            AppendChild(entry, act);

            AppendChild(section, entry);

            AppendChild(component, section, "保健指導コース名");

            return component;
        }

        /// <summary>
        /// Builds two entries from the first initial row: the interview performed (moodCode EVN)
        /// with form, date and performer, and the planned support (moodCode INT) from eight item
        /// codes.
        /// </summary>
        private XmlElement CreateCDAShokai(DataTable dt)
        {
            if (dt.Rows.Count == 0)
                return null;

            DataRow row = dt.Rows[0];

            XmlElement component = doc.CreateElement("component");
            XmlElement section = doc.CreateElement("section");
            AppendChild(section, CreateCodeSystem("90030", "1.2.392.200119.6.1010"));
            AppendChild(section, doc.CreateElement("text"));

            //初回面接の実施
            XmlElement entry = doc.CreateElement("entry");
            XmlElement act = doc.CreateElement("act");
            act.SetAttribute("classCode", "ACT");
            act.SetAttribute("moodCode", "EVN");
            AppendChild(act, CreateCodeSystem(row["面接による支援の支援形態"].ToString(), "1.2.392.200119.6.3003"), "面接による支援の支援形態");
            // The interview date is cast to DateTime, so this column has to hold a date when the
            // initial table has rows.
            AppendChild(act, CreateEffectiveTime((DateTime)row["面接の実施日付"]), "面接の実施日付");

            XmlElement performer = doc.CreateElement("performer");

            XmlElement assignedEntity = doc.CreateElement("assignedEntity");
            AppendChild(assignedEntity, CreateNullID());
            AppendChild(assignedEntity, CreateCodeSystem(row["面接の実施者"].ToString(), "1.2.392.200119.6.3020"), "面接の実施者");

            AppendChild(performer, assignedEntity);
            AppendChild(act, performer);

            AppendChild(act, EntryRelationshipData.GetInstance().CreateElement(doc, row, "1022000013", bPrefix: false));

            AppendChild(entry, act);

            AppendChild(section, entry);


            //支援の実施
            entry = doc.CreateElement("entry");
            act = doc.CreateElement("act");
            act.SetAttribute("classCode", "ACT");
            act.SetAttribute("moodCode", "INT");
            AppendChild(act, CreateNullID("NA", "code"));//コード不明
            AppendChild(act, EntryRelationshipData.GetInstance().CreateElement(doc, row, "1021001031", bPrefix: false));
            AppendChild(act, EntryRelationshipData.GetInstance().CreateElement(doc, row, "1021001032", bPrefix: false));
            AppendChild(act, EntryRelationshipData.GetInstance().CreateElement(doc, row, "1021001033", bPrefix: false));
            AppendChild(act, EntryRelationshipData.GetInstance().CreateElement(doc, row, "1021001034", bPrefix: false));
            AppendChild(act, EntryRelationshipData.GetInstance().CreateElement(doc, row, "1021001050", bPrefix: false));
            AppendChild(act, EntryRelationshipData.GetInstance().CreateElement(doc, row, "1021001051", bPrefix: false));
            AppendChild(act, EntryRelationshipData.GetInstance().CreateElement(doc, row, "1021001052", bPrefix: false));
            AppendChild(act, EntryRelationshipData.GetInstance().CreateElement(doc, row, "1021000020", bPrefix: false));
            AppendChild(entry, act);

            AppendChild(section, entry);
            AppendChild(component, section);

            return component;
        }

        /// <summary>
        /// args[0] holds the 継続Ａ rows and args[1] the 継続Ｂ rows, so at least two collections have to
        /// be passed. The section is null only when both are empty.
        /// </summary>
        private XmlElement CreateCDAShien(params DataRowCollection[] args)
        {

            if (args[0].Count == 0 && args[1].Count == 0)
                return null;

            XmlElement component = doc.CreateElement("component");

            XmlElement section = doc.CreateElement("section");
            AppendChild(section, CreateCodeSystem("90040", "1.2.392.200119.6.1010"));
            AppendChild(section, doc.CreateElement("text"));

            XmlElement entry = null;
            XmlElement act = null;
            XmlElement performer = null;
            XmlElement assignedEntity = null;

            for (int I=0; I < args.Length; I++)
            {
                foreach (DataRow row in args[I])
                {

                    entry = doc.CreateElement("entry");
                    act = doc.CreateElement("act");
                    act.SetAttribute("classCode", "ACT");
                    act.SetAttribute("moodCode", "EVN");
                    AppendChild(act, CreateCodeSystem(row["支援の支援形態"].ToString(), "1.2.392.200119.6.1113"), "支援の支援形態");
                    AppendChild(act, CreateEffectiveTime((DateTime)row["支援の実施日付"]), "支援の実施日付");

                    performer = doc.CreateElement("performer");
                    assignedEntity = doc.CreateElement("assignedEntity");
                    AppendChild(assignedEntity, CreateNullID());
                    AppendChild(assignedEntity, CreateCodeSystem(row["支援の実施者"].ToString(), "1.2.392.200119.6.3020"));
                    // The commissioned organization is built without the phone and address lookup,
                    // because searchShidoKikan stays false.
                    AppendChild(assignedEntity, CreateRepresentedOrganization(row["支援の委託先保健指導機関番号"].ToString(), row["支援の委託先保健指導機関名"].ToString()));
                    AppendChild(performer, assignedEntity);
                    AppendChild(act, performer);
                    AppendChild(act, EntryRelationshipData.GetInstance().CreateElement(doc, row, (I == 0) ? "1032100013" : "1032200013", bPrefix: false));
                    AppendChild(act, EntryRelationshipData.GetInstance().CreateElement(doc, row, (I == 0) ? "1032100014" : "1032200014", bPrefix: false));
                    AppendChild(entry, act);

                    AppendChild(section, entry, "支援の支援形態");
                }
            }

            AppendChild(component, section);

            return component;
        }

        /// <summary>
        /// Each interim row becomes its own entry with form, date, performer, commissioned
        /// organization and nine item codes; returns null when there are no rows.
        /// </summary>
        private XmlElement CreateCDAChukan(DataRowCollection rows)
        {
            if (rows.Count == 0)
                return null;

            XmlElement component = doc.CreateElement("component");
            XmlElement section = doc.CreateElement("section");
            AppendChild(section, CreateCodeSystem("90050", "1.2.392.200119.6.1010"));
            AppendChild(section, doc.CreateElement("text"));

            XmlElement entry = null;
            XmlElement act = null;
            XmlElement performer = null;
            XmlElement assignedEntity = null;

            foreach (DataRow row in rows)
            {
                entry = doc.CreateElement("entry");
                act = doc.CreateElement("act");
                act.SetAttribute("classCode", "ACT");
                act.SetAttribute("moodCode", "EVN");
                AppendChild(act, CreateCodeSystem(row["中間評価の支援形態"].ToString(), "1.2.392.200119.6.3004"), "中間評価の支援形態");
                AppendChild(act, CreateEffectiveTime((DateTime)row["中間評価の実施日付"]), "中間評価の実施日付");

                performer = doc.CreateElement("performer");
                assignedEntity = doc.CreateElement("assignedEntity");
                AppendChild(assignedEntity, CreateNullID());
                AppendChild(assignedEntity, CreateCodeSystem(row["中間評価時の実施者"].ToString(), "1.2.392.200119.6.3020"), "中間評価時の実施者");
                AppendChild(assignedEntity, CreateRepresentedOrganization(row["支援の委託先保健指導機関番号"].ToString(), row["支援の委託先保健指導機関名"].ToString()));
                AppendChild(performer, assignedEntity);
                AppendChild(act, performer);

                AppendChild(act, EntryRelationshipData.GetInstance().CreateElement(doc, row, "1032000013", bPrefix: false));
                AppendChild(act, EntryRelationshipData.GetInstance().CreateElement(doc, row, "1032000014", bPrefix: false));

                AppendChild(act, EntryRelationshipData.GetInstance().CreateElement(doc, row, "1032001031", bPrefix: false));
                AppendChild(act, EntryRelationshipData.GetInstance().CreateElement(doc, row, "1032001032", bPrefix: false));
                AppendChild(act, EntryRelationshipData.GetInstance().CreateElement(doc, row, "1032001033", bPrefix: false));
                AppendChild(act, EntryRelationshipData.GetInstance().CreateElement(doc, row, "1032001034", bPrefix: false));
                AppendChild(act, EntryRelationshipData.GetInstance().CreateElement(doc, row, "1032001042", bPrefix: false));
                AppendChild(act, EntryRelationshipData.GetInstance().CreateElement(doc, row, "1032001041", bPrefix: false));
                AppendChild(act, EntryRelationshipData.GetInstance().CreateElement(doc, row, "1032001043", bPrefix: false));

                AppendChild(entry, act);

                AppendChild(section, entry);
            }

            AppendChild(component, section);

            return component;
        }

        /// <summary>
        /// Each final-evaluation row becomes its own entry. Unlike the interim and continuing
        /// sections, its performer carries no commissioned organization.
        /// </summary>
        private XmlElement CreateCDASaishu(DataRowCollection rows)
        {
            if (rows.Count == 0)
                return null;

            XmlElement component = doc.CreateElement("component");
            XmlElement section = doc.CreateElement("section");
            AppendChild(section, CreateCodeSystem("90060", "1.2.392.200119.6.1010"));
            AppendChild(section, doc.CreateElement("text"));

            XmlElement entry = null;
            XmlElement act = null;
            XmlElement performer = null;
            XmlElement assignedEntity = null;

            foreach (DataRow row in rows)
            {
                entry = doc.CreateElement("entry");
                act = doc.CreateElement("act");
                act.SetAttribute("classCode", "ACT");
                act.SetAttribute("moodCode", "EVN");
                AppendChild(act, CreateCodeSystem(row["評価の支援形態又は確認方法"].ToString(), "1.2.392.200119.6.3005"), "評価の支援形態又は確認方法");
                AppendChild(act, CreateEffectiveTime((DateTime)row["評価の実施日付"]), "評価の実施日付");

                performer = doc.CreateElement("performer");
                assignedEntity = doc.CreateElement("assignedEntity");
                AppendChild(assignedEntity, CreateNullID());
                AppendChild(assignedEntity, CreateCodeSystem(row["評価の実施者"].ToString(), "1.2.392.200119.6.3020"), "評価の実施者");
                AppendChild(performer, assignedEntity);
                AppendChild(act, performer);

                AppendChild(act, EntryRelationshipData.GetInstance().CreateElement(doc, row, "1042001031", bPrefix: false));
                AppendChild(act, EntryRelationshipData.GetInstance().CreateElement(doc, row, "1042001032", bPrefix: false));
                AppendChild(act, EntryRelationshipData.GetInstance().CreateElement(doc, row, "1042001033", bPrefix: false));
                AppendChild(act, EntryRelationshipData.GetInstance().CreateElement(doc, row, "1042001034", bPrefix: false));
                AppendChild(act, EntryRelationshipData.GetInstance().CreateElement(doc, row, "1042001042", bPrefix: false));
                AppendChild(act, EntryRelationshipData.GetInstance().CreateElement(doc, row, "1042001041", bPrefix: false));
                AppendChild(act, EntryRelationshipData.GetInstance().CreateElement(doc, row, "1042001043", bPrefix: false));
                AppendChild(act, EntryRelationshipData.GetInstance().CreateElement(doc, row, "1042000116", bPrefix: false));

                AppendChild(entry, act);

                AppendChild(section, entry);
            }

            AppendChild(component, section);

            return component;
        }

        /// <summary>
        /// Builds up to two entries: a planned entry (INT) from the first initial row and an
        /// achieved entry (EVN) from the first final row. It returns null only when there are no
        /// initial rows, no final row and no 途中終了 date.
        /// </summary>
        private XmlElement CreateCDAShukei(DataTable dt521, DataTable dt525, string tochuShuryoDate = "")
        {
            // row525 may be null. The CreateElement calls below that take "0" are then given the
            // null row and write their default value.
            DataRow row525 = (dt525.Rows.Count > 0) ? dt525.Rows[0] : null;

            if (dt521.Rows.Count == 0 && row525 == null && tochuShuryoDate.Equals(""))
                return null;

            XmlElement component = doc.CreateElement("component");
            XmlElement section = doc.CreateElement("section");
            AppendChild(section, CreateCodeSystem("90070", "1.2.392.200119.6.1010"));

            AppendChild(section, doc.CreateElement("text"));

            //初回面接の実施
            XmlElement entry = null;
            XmlElement act = null;
            // TwoKaime runs never get the planned entry; getSql already blanks their initial query
            // as well.
            if (dt521.Rows.Count > 0 && !(createType == CreteType.TwoKaime))
            {
                entry = doc.CreateElement("entry");
                act = doc.CreateElement("act");
                act.SetAttribute("classCode", "ACT");
                act.SetAttribute("moodCode", "INT");

                // Only the first initial row is read, as in the other initial-based sections.
                DataRow row521 = dt521.Rows[0];
                AppendChild(act, CreateNullID("NA", "code"));

                AppendChild(act, EntryRelationshipData.GetInstance().CreateElement(doc, row521, "1041800117", bPrefix: false));

                AppendChild(act, EntryRelationshipData.GetInstance().CreateElements(doc, row521, new string[] { "1041101117", "1041101113" }, "0", false));
                AppendChild(act, EntryRelationshipData.GetInstance().CreateElements(doc, row521, new string[] { "1041302117", "1041302113" }, "0", false));
                AppendChild(act, EntryRelationshipData.GetInstance().CreateElements(doc, row521, new string[] { "1041103117", "1041103113" }, "0", false));
                AppendChild(act, EntryRelationshipData.GetInstance().CreateElements(doc, row521, new string[] { "1041201117", "1041201113" }, "0", false));
                AppendChild(act, EntryRelationshipData.GetInstance().CreateElements(doc, row521, new string[] { "1041203117", "1041203113" }, "0", false));
                
                AppendChild(act, EntryRelationshipData.GetInstance().CreateElement(doc, row521, "1041104117", bPrefix: false));
                AppendChild(act, EntryRelationshipData.GetInstance().CreateElement(doc, row521, "1041204117", bPrefix: false));

                AppendChild(act, EntryRelationshipData.GetInstance().CreateElement(doc, row521, "1041100114", bPrefix: false));
                AppendChild(act, EntryRelationshipData.GetInstance().CreateElement(doc, row521, "1041200114", bPrefix: false));
                AppendChild(act, EntryRelationshipData.GetInstance().CreateElement(doc, row521, "1041800114", bPrefix: false));
            }

            AppendChild(entry, act);

            AppendChild(section, entry);

            // kenpoMode alone forces the achieved entry, even with no final row and no 途中終了 date;
            // the null row then writes default values, as the comment above describes.
            if (row525 != null || kenpoMode || !tochuShuryoDate.Equals(""))
            {
                entry = doc.CreateElement("entry");
                act = doc.CreateElement("act");
                act.SetAttribute("classCode", "ACT");
                act.SetAttribute("moodCode", "EVN");

                AppendChild(act, CreateNullID("NA", "code"));

                AppendChild(act, EntryRelationshipData.GetInstance().CreateElement(doc, row525, "1042800117", "0", true));

                AppendChild(act, EntryRelationshipData.GetInstance().CreateElement(doc, row525, "1042101117", "0", true));
                AppendChild(act, EntryRelationshipData.GetInstance().CreateElement(doc, row525, "1042101113", "0", true));

                AppendChild(act, EntryRelationshipData.GetInstance().CreateElement(doc, row525, "1042201117", "0", true));
                AppendChild(act, EntryRelationshipData.GetInstance().CreateElement(doc, row525, "1042201113", "0", true));

                AppendChild(act, EntryRelationshipData.GetInstance().CreateElement(doc, row525, "1042302117", "0", true));
                AppendChild(act, EntryRelationshipData.GetInstance().CreateElement(doc, row525, "1042302113", "0", true));

                AppendChild(act, EntryRelationshipData.GetInstance().CreateElement(doc, row525, "1042103117", "0", true));
                AppendChild(act, EntryRelationshipData.GetInstance().CreateElement(doc, row525, "1042103113", "0", true));

                AppendChild(act, EntryRelationshipData.GetInstance().CreateElement(doc, row525, "1042104117", "0", true));

                AppendChild(act, EntryRelationshipData.GetInstance().CreateElement(doc, row525, "1042203117", "0", true));
                AppendChild(act, EntryRelationshipData.GetInstance().CreateElement(doc, row525, "1042203113", "0", true));
                AppendChild(act, EntryRelationshipData.GetInstance().CreateElement(doc, row525, "1042204117", "0", true));

                AppendChild(act, EntryRelationshipData.GetInstance().CreateElement(doc, row525, "1042100114", "0", true));
                AppendChild(act, EntryRelationshipData.GetInstance().CreateElement(doc, row525, "1042200114", "0", true));
                AppendChild(act, EntryRelationshipData.GetInstance().CreateElement(doc, row525, "1042800114", "0", true));
                AppendChild(act, EntryRelationshipData.GetInstance().CreateElement(doc, row525, "1042800118", "0", true));

                // With no 途中終了 date, 1042000022 is read from row525 with an empty default.
                // Otherwise the row is not consulted, and the yyyyMMdd date from
                // GetTochuShuryoDate is passed as the value.
                if (tochuShuryoDate.Equals(""))
                {
                    AppendChild(act, EntryRelationshipData.GetInstance().CreateElement(doc, row525, "1042000022", tochuShuryoDate, true));
                }
                else
                {
                    AppendChild(act, EntryRelationshipData.GetInstance().CreateElement(doc, null, "1042000022", tochuShuryoDate, true));
                }

                AppendChild(entry, act);

                AppendChild(section, entry);
            }

            AppendChild(component, section);

            return component;
        }

        /// <summary>
        /// searchShidoKikan is true only for the organization built once per person in doCreate.
        /// That call adds the phone and address from the guidance-institution query, so the query
        /// runs once for each person.
        /// </summary>
        private XmlElement CreateRepresentedOrganization(string kikanCode, string kikanName, bool searchShidoKikan = false)
        {
            XmlElement represented = doc.CreateElement("representedOrganization");

            AppendChild(represented, CreateID(kikanCode, "1.2.392.200119.6.102"));
            XmlElement name = doc.CreateElement("name");
            name.InnerText = StrConvWide(kikanName);
            AppendChild(represented, name);

            if (searchShidoKikan)
            {
                DataTable pDt = GetShidoKikan();

                // Only the first row of the institution query is used; with no rows, the
                // organization keeps only its id and name.
                if (pDt.Rows.Count > 0)
                {
                    name = doc.CreateElement("telecom");
                    // The phone number is written with a "tel:" prefix in the value attribute.
                    name.SetAttribute("value", string.Format("tel:{0}", pDt.Rows[0]["電話番号"].ToString()));
                    AppendChild(represented, name, "電話番号");

                    // addr holds the address text directly and the postal code as a child element.
                    XmlElement addr = doc.CreateElement("addr");
                    addr.InnerText = StrConvWide(pDt.Rows[0]["所在地"].ToString());
                    name = doc.CreateElement("postalCode");
                    name.InnerText = pDt.Rows[0]["郵便番号"].ToString();
                    AppendChild(addr, name);
                    AppendChild(represented, addr);
                }
            }
            return represented;
        }

        /// <summary>
        /// Runs the institution query built by sql保健指導機関 for mmActive団体.
        /// </summary>
        private DataTable GetShidoKikan()
        {
            string sql = sql保健指導機関(mmActive団体);

            return mm40Database.doSqlQuery(sql);
        }

        /// <summary>
        /// Writes the date only, as yyyyMMdd; the time of day is dropped.
        /// </summary>
        private XmlElement CreateEffectiveTime(DateTime effTime)
        {
            XmlElement effectiveTime = doc.CreateElement("effectiveTime");
            effectiveTime.SetAttribute("value", effTime.ToString("yyyyMMdd"));
            return effectiveTime;
        }

        /// <summary>
        /// An empty codeSystem leaves the attribute out. The element name defaults to "code" and is
        /// overridden for typeId-like uses such as confidentialityCode.
        /// </summary>
        private XmlElement CreateCodeSystem(string code, string codeSystem, string elementName = "code")
        {

            XmlElement element = doc.CreateElement(elementName);
            element.SetAttribute("code", code);
            if (!codeSystem.Equals(""))
            {
                element.SetAttribute("codeSystem", codeSystem);
            }
            return element;
        }

        /// <summary>
        /// Writes only a nullFlavor attribute; the defaults give &lt;id nullFlavor="NI"/&gt;, and
        /// callers pass "NA" with "code" for unknown codes.
        /// </summary>
        private XmlElement CreateNullID(string code = "NI", string elementName = "id")
        {

            XmlElement element = doc.CreateElement(elementName);
            element.SetAttribute("nullFlavor", code);
            return element;
        }


        /// <summary>
        /// Recreates the view named by mmSqlTable保健指導明細_実施済通番_v. It numbers each performed detail
        /// row within its 保健指導ID.
        /// </summary>
        private void xCreateView()
        {
            // xx joins the 実施日 converted to a bigint with the row id, so each row gets its own
            // sort key. Only rows with a 実施日 and 種別 2 or 4 are numbered.
            string sqlView雛形 = @"
                select
                    id, 保健指導ID,
                    cast(cast(実施日 as bigint) as varchar) + '_' + cast(id as varchar) as xx
                from %table明細% 
                where 実施日 is not NULL and 種別 in (2, 4)
            ";

            sqlView雛形 = sqlView雛形.Replace("%table明細%", mm40保健指導テーブル.mmSqlTable保健指導明細(mmActive団体));

            // 通番 counts the distinct xx values in the same 保健指導id that are less than or equal to
            // the row's own value. Example: three rows of one 保健指導id, with xx in ascending order,
            // get 1, 2 and 3. The comparison is on strings, character by character.
            string sqlView = @"
                 create view %table% as 
                 select
                  id, 
                  (select
                    count(distinct xx)
                   from
                    (%sql_subquery%) hm2
                   where 
                    hm.保健指導id = hm2.保健指導id and (hm2.xx <= hm.xx)
                  ) as 通番
                 from 
                  (%sql_subquery%) hm
            ";
            string mmSqlTable実施済通番_v = mm40保健指導テーブル.mmSqlTable保健指導明細_実施済通番_v(mmActive団体);
            //ビュー削除
            if (mm40Database.ExistTable(mmSqlTable実施済通番_v))
            {
                // An existing view is dropped first, because create view fails when the name is
                // already taken.
                mm40Database.doSqlExec("drop view " + mmSqlTable実施済通番_v);
            }
            sqlView = sqlView.Replace("%table%", mmSqlTable実施済通番_v);
            sqlView = sqlView.Replace("%sql_subquery%", sqlView雛形);
            mm40Database.doSqlExec(sqlView);
        }


        /// <summary>
        /// 途中終了の日付を取得する
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        private string GetTochuShuryoDate(params DataTable[] args)
        {
            // Returns "" when no row in any table has a date.
            string tochuShuryoDate = "";
            foreach (DataTable dt in args)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    // DBNull reads as "" through ToString, so rows without a date are passed over.
                    if (dr["途中終了又は中断年月日"].ToString().Equals(""))
                        continue;
                    tochuShuryoDate = ((DateTime)dr["途中終了又は中断年月日"]).ToString("yyyyMMdd");
                    // break leaves only the current table. A later table with a date therefore
                    // overwrites an earlier one, while within one table the first dated row wins.
                    // Example: a date in 継続Ａ and another in 途中終了 returns the 途中終了 date.
                    break;
                }
            }
            return tochuShuryoDate;
        }

        /// <summary>
        /// Runs every check and returns false if any fails; &amp;= on bool does not short-circuit,
        /// so later checks still run and can log after a failure. doCreate passes the 継続Ａ table as
        /// dt522 and 継続Ｂ as dt523.
        /// </summary>
        private bool CheckData(Dictionary<string, object> infoDic, DataTable dt521, DataTable dt522, DataTable dt523, DataTable dt524, DataTable dt525, DataTable dtTochuEnd, string tochuShuryoDate, string code)
        {
            bool checkRes = true;

            string L = infoDic["tmp_支援L"].ToString();

            //初回面接
            foreach (DataRow row in dt521.Rows)
            {
                checkRes &= CheckRequired(infoDic, row, "面接による支援の支援形態", "支援形態");
                checkRes &= CheckRequired(infoDic, row, "tmp_保険者番号", "保険者番号");
                checkRes &= CheckRequired(infoDic, row, "tmp_被保険者証番号", "被保険者証番号");
                checkRes &= CheckRequired(infoDic, row, "tmp_氏名カナ", "氏名カナ");
                checkRes &= CheckRequired(infoDic, row, "tmp_生年月日", "生年月日");
                checkRes &= CheckRequired(infoDic, row, "tmp_性別", "性別");
                checkRes &= CheckRequired(infoDic, row, "tmp_郵便番号", "郵便番号");
                checkRes &= CheckRequired(infoDic, row, "tmp_利用券整理番号", "利用券整理番号");
                checkRes &= CheckRequired(infoDic, row, "tmp_受診券整理番号", "受診券整理番号");
                checkRes &= CheckRequired(infoDic, row, "面接の実施日付", "初回面接の実施日付");
            }

            //中間評価
            if (L.Equals("1"))
            {
                foreach (DataRow row in dt524.Rows)
                {
                    checkRes &= CheckRequired(infoDic, row, "中間評価の実施日付");
                    checkRes &= CheckRequired(infoDic, row, "中間評価の支援形態");
                    checkRes &= CheckRequired(infoDic, row, "中間評価の実施時間");
                    checkRes &= CheckRequired(infoDic, row, "中間評価のポイント");
                    checkRes &= CheckRequired(infoDic, row, "中間評価時の実施者");
                    checkRes &= CheckRequired(infoDic, row, "中間評価時の腹囲");
                    checkRes &= CheckRequired(infoDic, row, "中間評価時の体重");
                    checkRes &= CheckRequired(infoDic, row, "中間評価時の生活習慣改善（栄養・食生活）");
                    checkRes &= CheckRequired(infoDic, row, "中間評価時の生活習慣改善（身体活動）");
                }

                if (code.Equals(HOKOKU_KBN_END))
                {
                    // A level 1 final report needs at least one 継続Ａ row or one 途中終了 row; otherwise
                    // an error is logged.
                    if (dt522.Rows.Count == 0 && dtTochuEnd.Rows.Count == 0)
                    {
                        checkRes = false;
                        WriteErrorLog(infoDic, "支援Ａ", "１回は必要です");
                    }
                }
            }

            //最終評価
            foreach (DataRow row in dt525.Rows)
            {
                checkRes &= CheckRequired(infoDic, row, "評価の実施日付", "最終評価の実施日付");
                checkRes &= CheckRequired(infoDic, row, "評価の支援形態又は確認方法", "最終評価の支援形態又は確認方法");
                checkRes &= CheckRequired(infoDic, row, "評価の実施者", "最終評価の実施者");

                // 電話フォロー no=4
                if (row["評価ができない場合の確認回数"].ToString().Equals(""))
                {

                    checkRes &= CheckRequired(infoDic, row, "評価時の腹囲", "最終評価時の腹囲");
                    checkRes &= CheckRequired(infoDic, row, "評価時の体重", "最終評価時の体重");
                    checkRes &= CheckRequired(infoDic, row, "評価時の生活習慣改善（栄養・食生活）", "最終評価時の生活習慣改善（栄養・食生活）");
                    checkRes &= CheckRequired(infoDic, row, "評価時の生活習慣改善（身体活動）", "最終評価時の生活習慣改善（身体活動）");
                }
                // Level 1 people also need the performed counts and points, and at least a support
                // end date or a 途中終了 date.
                if (L.Equals("1"))
                {
                    checkRes &= CheckRequired(infoDic, row, "実施上の実施回数");
                    checkRes &= CheckOneInput(infoDic, row, new string[] {  "実施上の実施回数（個別支援A）",
                                                                            "実施上の実施回数（グループ支援）",
                                                                            "実施上の実施回数（電話Aによる支援）",
                                                                            "実施上の実施回数（e-mailAによる支援）"});

                    checkRes &= CheckRequired(infoDic, row, "実施上の支援によるポイント（支援A)");
                    checkRes &= CheckRequired(infoDic, row, "実施上の支援によるポイント（合計)");
                    checkRes &= CheckRequired(infoDic, row, "実施上の実施回数");

                    if (row["支援の終了日"].ToString().Equals("") && tochuShuryoDate.Equals(""))
                    {
                        checkRes = false;
                        WriteErrorLog(infoDic, "支援の終了日", "入力されていません");
                    }
                }
            }

            return checkRes;
        }

        /// <summary>
        /// A null or empty query, as getSql leaves for blanked categories, gives an empty table
        /// with no database call.
        /// </summary>
        private DataTable doSqlQuery(string sql)
        {
            if (sql == null || sql.Length == 0)
                return new DataTable();

            return mm40Database.doSqlQuery(sql);
        }

        /// <summary>
        /// sWhere is "" when called from GetShienData, so all people are returned, and it is the
        /// GetWhere filter when called from the doCreate loop.
        /// </summary>
        private Dictionary<string, string> getSql(mmHgEng報告データ作成 mmEngHg, string sWhere = "")
        {
            string sAddCol = GetAddCol();

            // Starts from the engine's queries for every category with only the person filter; the
            // loop below replaces the categories listed in WHERE_DIC with period-filtered
            // versions.
            Dictionary<string, string> pSql = mmEngHg.getSql(sAddCol, sWhere);

            Dictionary<string, string> dicSql;

            string tmpWhere;

            foreach (KeyValuePair<string[], string> rstPair in WHERE_DIC)
            {
                // Example: with sWhere mm.[個人番号] = '9', the 途中終了 filter becomes mm.[個人番号] = '9'
                // and ts.中断日 between 'from' and 'to' using mmFromDate and mmToDate. With an empty
                // sWhere, only the period condition remains.
                tmpWhere = string.Format(rstPair.Value, sWhere, string.IsNullOrEmpty(sWhere) ? "" : "and", mmFromDate, mmToDate);
                dicSql = mmEngHg.getSql(sAddCol, tmpWhere);
                foreach (string key in rstPair.Key)
                {
                    // A new set of queries is built for each filter, but only the categories named
                    // in that key array are taken from it.
                    pSql[key] = dicSql[key];
                }
            }

            // Run-type blanking happens after the period filters, so it overrides them. 中間 and
            // 途中終了_実施回数 keep only the person filter unless they are blanked here.
            switch (createType)
            {
                //初回作成の場合、二回目以降は作成しない
                case CreteType.Shokai:

                    // Shokai runs query only the initial interview; 途中終了_実施回数 is left as built.
                    pSql["中間"] = "";
                    pSql["継続Ａ"] = "";
                    pSql["継続Ｂ"] = "";
                    pSql["途中終了"] = "";
                    pSql["最終"] = "";
                    break;
                //二回目以降の場合、初回作成は作成しない
                case CreteType.TwoKaime:
                    // TwoKaime runs drop only the initial query.
                    pSql["初回"] = "";
                    break;
                //一括作成の場合、初回は期間で絞り込まない
                case CreteType.Ikkatsu:
                    //initial = "21", finalize = "22", interim_implementation = "23", other = "24"
                    pSql["初回"] = mmEngHg.getSql(sAddCol, sWhere)["初回"];

                    break;

            }

            return pSql;
        }

        /// <summary>
        /// Picks the category by precedence; dt522 and dt523 are the 継続Ａ and 継続Ｂ tables, and dt524
        /// is the interim table.
        /// </summary>
        private string GetHokokuKbnCode(DataTable dt521, DataTable dt522, DataTable dt523, DataTable dt524, DataTable dt525, string tochuShuryoDate)
        {
            // This default remains when, for example, only continuing-support rows exist or every
            // table is empty.
            string code = HOKOKU_KBN_OTHER;
            if (!string.IsNullOrEmpty(tochuShuryoDate))
            {
                // A 途中終了 date wins over everything, even when final-evaluation rows exist.
                code = HOKOKU_KBN_INTERIM;
            }
            else if (dt521.Rows.Count > 0 &&
                (dt522.Rows.Count + dt523.Rows.Count + dt524.Rows.Count + dt525.Rows.Count == 0))
            {
                // Applies only when initial rows exist and the continuing, interim and final
                // tables are all empty.
                code = HOKOKU_KBN_START;
            }
            else if (dt525.Rows.Count > 0)
            {
                // Reached only without a 途中終了 date, and only when at least one final-evaluation
                // row exists.
                code = HOKOKU_KBN_END;
            }
            return code;
        }
    }
}
