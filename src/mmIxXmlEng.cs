/*
 * Writes two fixed-layout control files for a checkup data export. mmSuXmlEng writes a summary
 * holding the subject count and four JPY totals, each set to zero. mmIxXmlEng writes an index
 * holding the type code, the creation date, the sender and receiver ids, and the record count.
 * Each doCreate replaces the inherited doc, builds a root element carrying the namespace and
 * schema location, and appends each child after a comment through the base AppendChild. It then
 * saves to the parent folder of xmlPath under a fixed name.
 */
using System.Xml;

namespace mm50PlgHgSheets
{
    class mmSuXmlEng : mmXmlEng
    {
        protected string GetXmlFileName()
        {
            return "su08_V08.xml";
        }

        /// <summary>
        /// 特定健診データ　要約情報　XMLファイルを作成する
        /// </summary>
        /// <param name="xmlPath">XML作成先のパス</param>
        /// <param name="totalCount">特定健診受診者の総数</param>
        /// <returns>常に1を返す</returns>
        public int doCreate(string xmlPath, int totalCount)
        {
            // A fresh XmlDocument replaces the inherited doc on each call. CreateNode and CreateID
            // build their elements from doc, so the replacement must happen before any element is
            // created.
            doc = new XmlDocument();
            doc.AppendChild(doc.CreateXmlDeclaration("1.0", "UTF-8", null));

            //summary
            XmlElement summary = doc.CreateElement("summary");
            summary.SetAttribute("xmlns", "http://tokuteikenshin.jp/checkup/2007");
            summary.SetAttribute("xmlns:xsi", mmXmlEng.NAME_SPACE);
            // The schemaLocation attribute is placed in the XMLSchema-instance namespace. It pairs
            // the target namespace with a schema path relative to the saved file.
            summary.SetAttribute("schemaLocation", mmXmlEng.NAME_SPACE, "http://tokuteikenshin.jp/checkup/2007 ./XSD/su08_V08.xsd");

            // 実施区分:
            XmlElement serviceEventType = doc.CreateElement("serviceEventType");
            serviceEventType.SetAttribute("code", "2");
            AppendChild(summary, serviceEventType, "実施区分");

            //totalSubjectCount
            XmlElement totalSubjectCount = doc.CreateElement("totalSubjectCount");
            totalSubjectCount.SetAttribute("value", totalCount.ToString());
            AppendChild(summary, totalSubjectCount, "特定健診受診者の総数");

            // 特定健診の単価の金額総計
            XmlNode totalCostAmount = CreateNode("totalCostAmount");
            AppendChild(summary, totalCostAmount, "特定健診の単価の金額総計");

            // 特定健診の窓口支払金額の総計
            XmlNode totalPaymentAmount = CreateNode("totalPaymentAmount");
            AppendChild(summary, totalPaymentAmount, "特定健診の窓口支払金額の総計");

            // 他の健診による負担金額の総計
            XmlNode totalPaymentByOtherProgram = CreateNode("totalPaymentByOtherProgram");
            AppendChild(summary, totalPaymentByOtherProgram, "他の健診による負担金額の総計");

            // 特定健診の請求金額総計
            XmlNode totalClaimAmount = CreateNode("totalClaimAmount");
            AppendChild(summary, totalClaimAmount, "特定健診の請求金額総計");
            
            doc.AppendChild(summary);
            // Appending "\..\" saves into the parent of xmlPath. For example, C:\out\data gives
            // C:\out\data\..\su08_V08.xml, which resolves to C:\out\su08_V08.xml, and an existing
            // file of that name is overwritten.
            doc.Save(xmlPath + @"\..\" + GetXmlFileName());
            return 1;
        }

        /// <summary>
        /// Creates an amount element in JPY. When value is left out, the amount is "0".
        /// </summary>
        private XmlNode CreateNode(string elementName, string value = "0")
        {
            XmlElement elm = doc.CreateElement(elementName);
            elm.SetAttribute("value", value);
            elm.SetAttribute("currency", "JPY");
            return elm;
        }
    }

    /// <summary>
    /// 健診結果報告書　制御情報　XMLファイルを作成する
    /// </summary>
    class mmIxXmlEng : mmXmlEng
    {
        protected string GetXmlFileName()
        {
            return "ix08_V08.xml";
        }

        public int doCreate(string xmlPath, string motoKikanId, string sakiKikanId, int totalCount)
        {
            doc = new XmlDocument();
            doc.AppendChild(doc.CreateXmlDeclaration("1.0", "UTF-8", null));

            //index
            XmlElement index = doc.CreateElement("index");
            index.SetAttribute("xmlns", "http://tokuteikenshin.jp/checkup/2007");
            index.SetAttribute("xmlns:xsi", mmXmlEng.NAME_SPACE);
            index.SetAttribute("schemaLocation", mmXmlEng.NAME_SPACE, "http://tokuteikenshin.jp/checkup/2007 ./XSD/ix08_V08.xsd");

            // 種別
            XmlElement interactionType = doc.CreateElement("interactionType");
            interactionType.SetAttribute("code", "6");
            AppendChild(index, interactionType, "種別");

            // 作成年月日
            XmlElement creationTime = doc.CreateElement("creationTime");
            // createDate is the inherited field that is set to the current time when the object is
            // built. The date written is therefore that moment unless a caller changes the field
            // first.
            creationTime.SetAttribute("value", createDate.ToString("yyyyMMdd"));
            AppendChild(index, creationTime, "作成年月日");

            // 送付元機関
            XmlElement sender = doc.CreateElement("sender");
            // An empty motoKikanId makes CreateID return null, which AppendChild skips, leaving
            // sender with no id child. A null motoKikanId throws inside CreateID.
            AppendChild(sender, CreateID(motoKikanId, "1.2.392.200119.6.102", "id"));
            AppendChild(index, sender, "送付元機関");

            // 送付先機関
            XmlElement receiver = doc.CreateElement("receiver");
            // The receiver number is left-padded to 8 digits, for example "1234" becomes
            // "00001234". A null sakiKikanId throws here.
            AppendChild(receiver, CreateID(sakiKikanId.PadLeft(8, '0'), "1.2.392.200119.6.101", "id"));
            AppendChild(index, receiver, "送付先機関");

            // 実施区分:
            XmlElement serviceEventType = doc.CreateElement("serviceEventType");
            serviceEventType.SetAttribute("code", "2");
            AppendChild(index, serviceEventType, "実施区分");

            // 総ファイル数
            XmlElement totalRecordCount = doc.CreateElement("totalRecordCount");
            totalRecordCount.SetAttribute("value", totalCount.ToString());
            AppendChild(index, totalRecordCount, "総ファイル数");
            // The root is attached only after all children are in place. The declaration appended
            // first stays ahead of it in the output.
            doc.AppendChild(index);

            // This saves into the same parent folder as the summary file, under the name
            // ix08_V08.xml.
            doc.Save(xmlPath + @"\..\" + GetXmlFileName());
            return 1;
        }
    }
}
