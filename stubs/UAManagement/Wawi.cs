// Stand-in for the goods-receipt part of the UAManagement library (UAManagement.Wawi): the goods-receipt and
// invoice-check data of a capture document (SYS_BUWK). A connection handed over closed is opened.
using System.Data;
using System.Data.Odbc;

namespace UAManagement.Wawi
{
    public static class BuWk
    {
        public static void DeleteByDocUID(string docId, OdbcConnection con)
        {
            if (con.State != ConnectionState.Open)
                con.Open();
            var cmd = new OdbcCommand("delete from SYS_BUWK where HEFT_ID=?", con);
            cmd.Parameters.AddWithValue("@HEFT_ID", docId ?? "");
            cmd.ExecuteNonQuery();
        }
    }
}
