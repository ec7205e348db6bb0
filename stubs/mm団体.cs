// 本体プログラム(mm50simple)のスタンドイン：団体。プラグインが使うメンバーだけを持つ。
namespace mm50simple
{
    public class mm団体
    {
        /// <summary>
        /// 団体ID(テーブル名は mm50_d{id:D3}_…)
        /// </summary>
        public int id = 0;

        /// <summary>
        /// 出力先フォルダ
        /// </summary>
        public string 出力先フォルダ = "";

        /// <summary>
        /// 保健指導テーブル名の頭
        /// </summary>
        public string Tables保健指導
        {
            get { return $"mm50_d{id:D3}"; }
        }
    }
}
