/*
 * Finds the pages of a document in the database and copies each page's fulltext to a local folder,
 * returning the page ID and file path for each. GetAllFulltextPages opens an ODBC connection from
 * the ODBC_CONNECTION setting and reads the page IDs in position order through
 * GetPageIdsFromDocumentId. It then loads each page with CPage.GetFromId in the global base system
 * context and writes its fulltext file into the given folder. GetFulltextPage does the same for a
 * single page ID.
 */
using System.Collections.ObjectModel;
using System.Data.Odbc;
using System.Linq;
using Uniarchiv.UACommonDlg.Wawi.BuWkMng;
using System.Collections.Generic;
using UAWebCommon.Helpers;

namespace WebApiRessourceSH.Controller
{
    public class ControllerServiceDocManager : Uniarchiv.UACommonDlg.Wawi.BuWkMng.IBuWkDocManager
    {
        /// <summary>
        /// Returns the SYS_ID of each SYS_DMS_PAGES row whose HEFT_ID matches, ordered by POS and
        /// converted to strings; no match gives an empty array, not null. The caller owns the
        /// connection and must open it first.
        /// </summary>
        public static string[] GetPageIdsFromDocumentId( OdbcConnection con, string sDocumentId )
        {
            List<string> lstPageIds = new List<string>();
            OdbcDataReader msR = null;
            // Any database error is handed on to the caller; the reader is closed either way.
            try
            {
                OdbcCommand pageCommand =
                    new OdbcCommand(
                        "SELECT SYS_ID FROM SYS_DMS_PAGES WHERE HEFT_ID = ? order by POS", con );
                // ODBC binds "?" placeholders by position, so the parameter name does not matter;
                // a null document ID is sent as an empty string.
                pageCommand.Parameters.AddWithValue( "@HEFT_ID", sDocumentId ?? string.Empty );
                msR = pageCommand.ExecuteReader();
                while (msR.Read())
                {
                    lstPageIds.Add( msR[ "SYS_ID" ].ToString() );
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                if (msR != null)
                    msR.Close();
            }

            return lstPageIds.ToArray();
        }

        public string[] GetAllPages( string docUID )
        {
           
            ObservableCollection<PageFulltextInfo> ret = new ObservableCollection<PageFulltextInfo>();

            using (var connection = new OdbcConnection(GlobalSettings.GetValue<string>("ODBC_CONNECTION")))
            {
                connection.Open();
            }

            return null;
        }

        /// <summary>
        /// Collects the fulltext files of a document's pages into sTmpDir, with one entry per page
        /// in POS order.
        /// </summary>
        public PageFulltextInfo[] GetAllFulltextPages( string docUID, string sTmpDir )
        {
            ObservableCollection<PageFulltextInfo> ret = new ObservableCollection<PageFulltextInfo>();

            using (var connection = new OdbcConnection( GlobalSettings.GetValue<string>( "ODBC_CONNECTION" ) ))
            {
                connection.Open();

                var arrPageIds = GetPageIdsFromDocumentId( connection, docUID );

                foreach (var pageId in arrPageIds)
                {
                    PageFulltextInfo pageFullTextInfo = new PageFulltextInfo();

                    // Read Data
                    Uniarchiv.UACommonUD.CPage page =
                        Uniarchiv.UACommonUD.CPage.GetFromId(
                            GlobalSettings.GetGlobalSettings().BaseSystemContext, pageId );

                    // A page that cannot be loaded or has no fulltext file is skipped and adds no
                    // entry.
                    if (page != null && page.FullTextFile != null)
                    {
                        System.IO.FileInfo fileInfo = page.FullTextFile.GetFile( sTmpDir );

                        // If any single file cannot be fetched, the whole call returns null and
                        // the entries already collected are dropped.
                        if (fileInfo == null)
                        {
                            return null;
                        }

                        pageFullTextInfo.UID = page.Data.SYS_ID;
                        pageFullTextInfo.Path = fileInfo.FullName;

                        ret.Add( pageFullTextInfo );
                    }
                }
            }

            return ret.ToArray();
        }

        public PageFulltextInfo GetFulltextPage( string pageUID )
        {
            PageFulltextInfo pageFullTextInfo = new PageFulltextInfo();

            using (var connection = new OdbcConnection(GlobalSettings.GetValue<string>("ODBC_CONNECTION")))
            {
                // Read Data
                Uniarchiv.UACommonUD.CPage page =
                    Uniarchiv.UACommonUD.CPage.GetFromId(
                        GlobalSettings.GetGlobalSettings().BaseSystemContext, pageUID );

                // An unknown page, or one without fulltext, returns null rather than an entry with
                // empty fields.
                if (page == null || page.FullTextFile == null)
                {
                    return null;
                }

                // This method takes the target folder from settings, whereas GetAllFulltextPages
                // receives it as an argument.
                string sTmpDir = GlobalSettings.GetValue<string>("FILE_TMP_FOLDER");

                System.IO.FileInfo fileInfo = page.FullTextFile.GetFile( sTmpDir );

                if (fileInfo == null)
                {
                    return null;
                }

                pageFullTextInfo.UID = page.Data.SYS_ID;
                pageFullTextInfo.Path = fileInfo.FullName;
            }

            return pageFullTextInfo;
        }

        public void ShowPage( string docUID, string pageUID )
        {
        }

        public void FireIndexChenged(string docUID, bool bUpdateInputMask )
        {
        }
    }
}
