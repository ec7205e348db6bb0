// 本体プログラム(mm50simple)のスタンドイン：データベース層。SQL Server の代わりに
// MariaDB (sql-mode=MSSQL, データベース dbo) へ MySqlConnector で接続する。
using MySqlConnector;
using System;
using System.Data;
using System.Text.RegularExpressions;

namespace mm50simple
{
    public static class mm40Database
    {
        /// <summary>
        /// 接続文字列(環境変数 MM_DB_CONNECTION、無ければこのマシンの MariaDB)
        /// </summary>
        private static string ConnectionString
        {
            get
            {
                return Environment.GetEnvironmentVariable("MM_DB_CONNECTION")
                    ?? "Server=127.0.0.1;Port=3306;Database=dbo;User ID=mm;Password=mm;CharSet=utf8mb4";
            }
        }

        /// <summary>
        /// SQL Server の sp_columns [テーブル], @column_name = [列]
        /// </summary>
        private static readonly Regex SP_COLUMNS = new Regex(@"^\s*sp_columns\s+\[(.+)\]\s*,\s*@column_name\s*=\s*\[(.+)\]\s*$");

        public static DataTable doSqlQuery(string sql)
        {
            using (MySqlConnection con = new MySqlConnection(ConnectionString))
            using (MySqlCommand cmd = new MySqlCommand(sql, con))
            {
                // MariaDB に sp_columns は無いので、列があれば１行、無ければ０行を返す
                Match m = SP_COLUMNS.Match(sql);
                if (m.Success)
                {
                    cmd.CommandText = @"select column_name from information_schema.columns
                        where table_schema = database() and table_name = @table and column_name = @column";
                    cmd.Parameters.AddWithValue("@table", m.Groups[1].Value);
                    cmd.Parameters.AddWithValue("@column", m.Groups[2].Value);
                }
                con.Open();
                DataTable dt = new DataTable();
                using (MySqlDataReader reader = cmd.ExecuteReader())
                {
                    dt.Load(reader);
                }
                return dt;
            }
        }

        public static void doSqlExec(string sql)
        {
            using (MySqlConnection con = new MySqlConnection(ConnectionString))
            using (MySqlCommand cmd = new MySqlCommand(sql, con))
            {
                con.Open();
                cmd.ExecuteNonQuery();
            }
        }

        public static bool ExistTable(string name)
        {
            using (MySqlConnection con = new MySqlConnection(ConnectionString))
            using (MySqlCommand cmd = new MySqlCommand(@"select count(*) from information_schema.tables
                where table_schema = database() and table_name = @name", con))
            {
                cmd.Parameters.AddWithValue("@name", name.Trim('[', ']'));
                con.Open();
                return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
            }
        }
    }
}
