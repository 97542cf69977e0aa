/*
 * Serves the capture web API that builds grid columns and form fields from accounting capture
 * masks, computes new split booking lines, and reads and saves a document's index data. The
 * accounting system in the global settings picks the mask name in every layout method. A
 * "StaticCustomMask" file, when it is configured and found, overrides which form fields appear,
 * their order and their positions. All split arithmetic runs through the private CalcSumRest,
 * which subtracts the signed gross amounts of existing splits from the main gross amount;
 * GetUmsatz and the CalcSumRest endpoint turn that remainder into an amount string and an S or H
 * side. The controller keeps no fields, and each method that needs the database opens its own ODBC
 * connection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data.Odbc;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using Uniarchiv;
using Uniarchiv.Common;
using Uniarchiv.UACommon;
using Uniarchiv.UACommon.ExtendedDocIndex;
using UAManagement;
using UAManagement.Archiv;
using UAManagement.BBS;
using UAManagement.Capture;
using UAManagement.Fibu;
using UAManagement.Helpers;
using UAManagement.Wawi;
using UAWebCommon;
using UAWebCommon.Helpers;
using UAWebCommon.IndexAccess;
using UAWebCommon.Models;
using common_cs;
using Newtonsoft.Json;

namespace UAWebCaptureService.Controller
{
    /// <summary>
    /// Every route sits under api/cap/CapIndex and needs an authenticated user in the members role.
    /// The endpoints that read or save a document's index or field layout also check access per
    /// document through WebIndexAccess before they touch any data.
    /// </summary>
    [RoutePrefix("api/cap/CapIndex")]
    [Authorize(Roles = "members")]
    public class CapIndexController : ApiController
    {
        //Split
        [Route("GetSplitColumnDefinition")]
        [HttpGet]
        public DynamicColumnDefinition[] GetSplitColumnDefinition()
        {
            // Builds the grid columns for split booking lines from the split mask of the
            // configured accounting system. Column keys match the SplitInfoExt properties that
            // CalculateSplitEntry fills (NETTO, BRUTTO, SH, GKONTO, KOST1, SL_BU, ERSTELLT,
            // KUERZEL and more), so the grid can show those objects directly. The result is a
            // hidden BU_SLPIT_GUID column, then the columns of the mask fields in mask order, then
            // Erstellt and Kuerzel. A missing mask or a mask without fields yields an empty array.
            GlobalSettings settings = GlobalSettings.GetGlobalSettings();
            List<DynamicColumnDefinition> cols = new List<DynamicColumnDefinition>();
            string fibuMaskName = "";

            // The connection serves only the mask lookup and is closed at the end of the using
            // block, before the console output and the return.
            using (OdbcConnection globalConnection = new OdbcConnection(settings.BaseSystemContext.ConContext.ConnStrUD))
            {
                globalConnection.Open();

                // Only DATEV, DORRINEX and WAC have a split mask name. Any other value, KEINE
                // included, leaves the name empty, and the NotSupportedException below is not
                // caught in this method, so the request ends with it.
                switch (settings.BaseSystemContext.ConContext.Fibu)
                {
                    case Uniarchiv.Context.FIBU.DATEV:
                        fibuMaskName = "DatevSplit";
                        break;

                    case Uniarchiv.Context.FIBU.DORRINEX:
                        fibuMaskName = "DorrinexSplit";
                        break;

                    case Uniarchiv.Context.FIBU.WAC:
                        fibuMaskName = "WACSplit";
                        break;
                }

                if (string.IsNullOrWhiteSpace(fibuMaskName))
                    throw new NotSupportedException();

                ErfMaskeInfo fibuMask = null;
                // The mask comes back through the out parameter; the null checks below cover a
                // name for which no mask is found.
                ErfMaske.GetByName(fibuMaskName, globalConnection, out fibuMask);

                // Default width for almost every column; only the hidden id column and the S/H
                // column use 200px.
                string init_width = "120px";

                // A missing mask for the chosen name gives no columns.
                if (fibuMask != null)
                    fibuMask.Felder = Feld.OrderByMaskPosition(fibuMask.Felder);

                if (fibuMask != null && fibuMask.Felder.Length > 0)
                {
                    // The hidden id column always comes first. CalculateSplitEntry gives every new
                    // split a fresh BU_SLPIT_GUID, so each grid row carries a unique key the user
                    // does not see.
                    DynamicColumnDefinition splitIdColumnDefinition = new DynamicColumnDefinition();
                    splitIdColumnDefinition.header = "BU_SLPIT_GUID";
                    splitIdColumnDefinition.hidden = true;
                    splitIdColumnDefinition.key = "BU_SLPIT_GUID";
                    splitIdColumnDefinition.width = "200px";
                    cols.Add(splitIdColumnDefinition);

                    foreach (FeldInfo feld in fibuMask.Felder)
                    {
                        DynamicColumnDefinition column = new DynamicColumnDefinition();
                        column.dataType = "string";

                        if (!string.IsNullOrWhiteSpace(feld.ArcIdxKey) && feld.ArcIdxKey != feld.Name)
                            column.key = feld.ArcIdxKey;
                        else
                            column.key = feld.Name;

                        // EXT_ART selects how a mask field becomes grid columns: a field can give
                        // no column, one column, or a group of two, three or five columns.
                        UAManagement.Helpers.ErfassungsMaskType fieldType = (UAManagement.Helpers.ErfassungsMaskType)feld.EXT_ART;
                        switch (fieldType)
                        {
                            // These types are document-level or otherwise not shown in the split
                            // grid, so they yield no column at all.
                            case UAManagement.Helpers.ErfassungsMaskType.DocumentId: continue;
                            case UAManagement.Helpers.ErfassungsMaskType.DocumentType: continue;
                            case UAManagement.Helpers.ErfassungsMaskType.DocumentCreatedDate: continue;
                            case UAManagement.Helpers.ErfassungsMaskType.DocumentExtImportDate: continue;
                            case UAManagement.Helpers.ErfassungsMaskType.DocState: continue;
                            case UAManagement.Helpers.ErfassungsMaskType.InstanceID: continue;
                            case UAManagement.Helpers.ErfassungsMaskType.Feld2404: continue;
                            case UAManagement.Helpers.ErfassungsMaskType.Feld2604: continue;
                            case UAManagement.Helpers.ErfassungsMaskType.Feld3504: continue;
                            case UAManagement.Helpers.ErfassungsMaskType.Feld3604: continue;
                            case UAManagement.Helpers.ErfassungsMaskType.Feld4014: continue;
                            case UAManagement.Helpers.ErfassungsMaskType.Feld4114: continue;
                            case UAManagement.Helpers.ErfassungsMaskType.Feld4204: continue;
                            case UAManagement.Helpers.ErfassungsMaskType.Feld4304: continue;
                            case UAManagement.Helpers.ErfassungsMaskType.Feld4404: continue;
                            case UAManagement.Helpers.ErfassungsMaskType.Feld4514: continue;
                            case UAManagement.Helpers.ErfassungsMaskType.Feld4605: continue;
                            case UAManagement.Helpers.ErfassungsMaskType.Feld4704: continue;
                            case UAManagement.Helpers.ErfassungsMaskType.Feld4804: continue;
                            case UAManagement.Helpers.ErfassungsMaskType.Feld4905: continue;
                            case UAManagement.Helpers.ErfassungsMaskType.Feld5004: continue;
                            case UAManagement.Helpers.ErfassungsMaskType.Feld5104: continue;
                            case UAManagement.Helpers.ErfassungsMaskType.Feld5204: continue;

                            // One counter-account field expands to three columns: GKONTO, its
                            // description GKONTO_BEZ_ and the sub-account UKNR.
                            // CalculateSplitEntry fills UKNR only for DORRINEX, so for other
                            // systems that column stays at the default of the split object.
                            case UAManagement.Helpers.ErfassungsMaskType.Feld2504:
                                column.header = "GKONTO";
                                column.hidden = false;
                                column.key = "GKONTO";
                                column.width = init_width;
                                column.dataType = "string";
                                cols.Add(column);

                                DynamicColumnDefinition gkontoBezColumnDefinition = new DynamicColumnDefinition();
                                gkontoBezColumnDefinition.header = "GKONTO_BEZ";
                                gkontoBezColumnDefinition.hidden = false;
                                gkontoBezColumnDefinition.key = "GKONTO_BEZ_";
                                gkontoBezColumnDefinition.dataType = "string";
                                gkontoBezColumnDefinition.width = init_width;
                                cols.Add(gkontoBezColumnDefinition);

                                DynamicColumnDefinition uknrColumnDefinition = new DynamicColumnDefinition();
                                uknrColumnDefinition.header = "UKNR";
                                uknrColumnDefinition.hidden = false;
                                uknrColumnDefinition.key = "UKNR";
                                uknrColumnDefinition.dataType = "string";
                                uknrColumnDefinition.width = init_width;
                                cols.Add(uknrColumnDefinition);
                                continue;

                            // One amount field expands to five columns. NETTO and BRUTTO hold the
                            // signed values and are hidden; BRUTTOVIEW and NETTOVIEW show the
                            // unsigned values, and SH shows the side. Example: an H line of 59.50
                            // gross has BRUTTO -59.50 and BRUTTOVIEW 59.50.
                            case UAManagement.Helpers.ErfassungsMaskType.Feld3105:
                                column.header = "Netto";
                                column.hidden = true;
                                column.key = "NETTO";
                                column.width = init_width;
                                column.dataType = "number";
                                cols.Add(column);

                                DynamicColumnDefinition bruttoColumnDefinition = new DynamicColumnDefinition();
                                bruttoColumnDefinition.header = "Brutto";
                                bruttoColumnDefinition.hidden = true;
                                bruttoColumnDefinition.key = "BRUTTO";
                                bruttoColumnDefinition.width = init_width;
                                bruttoColumnDefinition.dataType = "number";
                                cols.Add(bruttoColumnDefinition);


                                DynamicColumnDefinition bruttoViewColumnDefinition = new DynamicColumnDefinition();
                                bruttoViewColumnDefinition.header = "Brutto";
                                bruttoViewColumnDefinition.hidden = false;
                                bruttoViewColumnDefinition.key = "BRUTTOVIEW";
                                bruttoViewColumnDefinition.dataType = "number";
                                bruttoViewColumnDefinition.width = init_width;
                                cols.Add(bruttoViewColumnDefinition);

                                DynamicColumnDefinition nettoViewColumnDefinition = new DynamicColumnDefinition();
                                nettoViewColumnDefinition.header = "Netto";
                                nettoViewColumnDefinition.hidden = false;
                                nettoViewColumnDefinition.key = "NETTOVIEW";
                                nettoViewColumnDefinition.dataType = "number";
                                nettoViewColumnDefinition.width = init_width;
                                cols.Add(nettoViewColumnDefinition);

                                DynamicColumnDefinition shColumnDefinition = new DynamicColumnDefinition();
                                shColumnDefinition.header = "S/H";
                                shColumnDefinition.hidden = false;
                                shColumnDefinition.key = "SH";
                                shColumnDefinition.width = "200px";
                                shColumnDefinition.dataType = "string";
                                cols.Add(shColumnDefinition);

                                continue;

                            // The description column key ends in an underscore (KOST_1_BEZ_) to
                            // match the property that CalculateSplitEntry sets from cpi.kost1_bez.
                            case UAManagement.Helpers.ErfassungsMaskType.Kost1:
                                column.header = "Kost 1";
                                column.hidden = false;
                                column.key = "KOST1";
                                column.width = init_width;
                                column.dataType = "string";
                                cols.Add(column);

                                DynamicColumnDefinition kostOneBezColumnDefinition = new DynamicColumnDefinition();
                                kostOneBezColumnDefinition.header = "Kost 1 Bez.";
                                kostOneBezColumnDefinition.hidden = false;
                                kostOneBezColumnDefinition.key = "KOST_1_BEZ_";
                                kostOneBezColumnDefinition.width = init_width;
                                kostOneBezColumnDefinition.dataType = "string";
                                cols.Add(kostOneBezColumnDefinition);
                                continue;

                            // Same pattern as Kost 1: the code column is followed by its
                            // description column KOST_2_BEZ_.
                            case UAManagement.Helpers.ErfassungsMaskType.Kost2:
                                column.header = "Kost 2";
                                column.hidden = false;
                                column.key = "KOST2";
                                column.width = init_width;
                                column.dataType = "string";
                                cols.Add(column);

                                DynamicColumnDefinition kostTwoBezColumnDefinition = new DynamicColumnDefinition();
                                kostTwoBezColumnDefinition.header = "Kost 2 Bez.";
                                kostTwoBezColumnDefinition.hidden = false;
                                kostTwoBezColumnDefinition.key = "KOST_2_BEZ_";
                                kostTwoBezColumnDefinition.dataType = "string";
                                kostTwoBezColumnDefinition.width = init_width;
                                cols.Add(kostTwoBezColumnDefinition);
                                continue;

                            // Three field types share the SL_BU key. Each one present in the mask
                            // adds its own SL column, so a mask with two of them gives two columns
                            // bound to the same key.
                            case UAManagement.Helpers.ErfassungsMaskType.Feld3204:
                            case UAManagement.Helpers.ErfassungsMaskType.Feld3304:
                            case UAManagement.Helpers.ErfassungsMaskType.Feld3404:
                                column.header = "SL";
                                column.hidden = false;
                                column.key = "SL_BU";
                                column.width = init_width;
                                column.dataType = "string";
                                cols.Add(column);
                                continue;

                            case UAManagement.Helpers.ErfassungsMaskType.Feld3704:
                                column.header = "Text";
                                column.hidden = false;
                                column.key = "BUTEXT";
                                column.width = init_width;
                                column.dataType = "string";
                                cols.Add(column);
                                continue;

                            case UAManagement.Helpers.ErfassungsMaskType.Feld3804:
                                column.header = "Beleg 2";
                                column.hidden = false;
                                column.key = "BELEGFELD2";
                                column.width = init_width;
                                column.dataType = "string";
                                cols.Add(column);
                                continue;

                            // Kept as a string column, because CalculateSplitEntry copies
                            // cpi.kostmenge into the split without parsing it.
                            case UAManagement.Helpers.ErfassungsMaskType.Feld3904:
                                column.header = "Kostmenge";
                                column.hidden = false;
                                column.key = "KOSTMENGE";
                                column.dataType = "string";
                                column.width = init_width;
                                cols.Add(column);
                                continue; 

                            // A field type not handled above is only written to the console with
                            // its name; the column filled here is never added to cols, so the
                            // field does not show in the grid.
                            default: // wenn ein Feld nicht von allen Verfahren verarbeitet werden wurde wird an diese Stelle gesprungen 
                                System.Console.WriteLine("GetSplitColumnDefinition (default): " + feld.Name);
                                column.header = feld.Name;
                                column.width = init_width;
                                column.dataType = "string";
                                continue;
                        }
                    }

                    // Erstellt and Kuerzel are added only when the mask has fields.
                    // CalculateSplitEntry fills them with the server's local time at creation and
                    // the caller's login name.
                    DynamicColumnDefinition erstelltColumnDefinition = new DynamicColumnDefinition();
                    erstelltColumnDefinition.header = "Erstellt";
                    erstelltColumnDefinition.hidden = false;
                    erstelltColumnDefinition.key = "ERSTELLT";
                    erstelltColumnDefinition.dataType = "date";
                    erstelltColumnDefinition.width = init_width;
                    cols.Add(erstelltColumnDefinition);

                    DynamicColumnDefinition benutzerColumnDefinition = new DynamicColumnDefinition();
                    benutzerColumnDefinition.header = "Kuerzel";
                    benutzerColumnDefinition.hidden = false;
                    benutzerColumnDefinition.key = "KUERZEL";
                    benutzerColumnDefinition.dataType = "string";
                    benutzerColumnDefinition.width = init_width;
                    cols.Add(benutzerColumnDefinition);
                }
            }

            String customMaskFileName = SystemContextVarHelper.GetCHAR_WERTFromKey("StaticCustomMask", settings.BaseSystemContext.ConContext.ConnStrUD);

            // Console trace of header, key and data type of every column built, for checking a
            // mask against the grid.
            System.Console.WriteLine("===================================================================");
            foreach (DynamicColumnDefinition column in cols)
            {
                System.Console.WriteLine("");
                System.Console.WriteLine("Header: " + column.header);
                System.Console.WriteLine("Key: " + column.key);
                System.Console.WriteLine("Datatype: " + column.dataType);
            }
            System.Console.WriteLine("===================================================================");

            return cols.ToArray();
        }

        /// <summary>
        /// Returns what is left of the main gross amount after the given splits, with two decimals
        /// and the side S for a positive rest or H otherwise. mainBrutto is parsed with the current
        /// thread culture, and a value that does not parse counts as 0. Example: mainBrutto 119 and
        /// splits with BRUTTO 50 and 30 give 39, so Umsatz "39,00" and SH "S"; a rest of exactly 0
        /// gives "0,00" and H.
        /// </summary>
        [Route("CalcSumRest")]
        [HttpPost]
        public UmsatzValues CalcSumRest(SplitInfo[] splitInfos, string mainBrutto)
        {
            UmsatzValues umsatzValues = new UmsatzValues();

            double mainBruttoD = 0.0;
            double.TryParse(mainBrutto, out mainBruttoD);

            // The amount text always uses German formatting (comma as decimal separator), whatever
            // the server culture is. GetUmsatz, used by CalculateSplitEntry, formats with the
            // system culture instead.
            CultureInfo ci = new System.Globalization.CultureInfo("de-DE");

            double dRest = CalcSumRest(mainBruttoD, splitInfos);

            if (dRest > 0)
                umsatzValues.SH = "S";
            else
                umsatzValues.SH = "H";

            // The sign stays in the text: a rest of -10 gives "-10,00" together with SH "H".
            umsatzValues.Umsatz = dRest.ToString("F02", ci);

            return umsatzValues;
        }

        /// <summary>
        /// Creates one new split line for document docUID from the values in cpi and returns it,
        /// together with its position and the remainder left after it. The entered amount counts as
        /// gross when it closes the current remainder to within a cent, and as net otherwise; the
        /// other amount is derived from the VAT rate. Nothing in this method writes the split to
        /// the database. Failures come back as an error inside an OK response, not as a server
        /// error.
        /// </summary>
        [Route("CalculateSplitEntry")]
        [HttpPost]
        public IHttpActionResult CalculateSplitEntry(string docUID, string wfUID, CalculateSplitInfo cpi)
        {
            GlobalSettings settings = GlobalSettings.GetGlobalSettings();
            ObservableResult<SplitInfoExt> result = new ObservableResult<SplitInfoExt>(true);
            SplitInfoExt splitInfoExt = null;

            try
            {
                double mainBruttoD = 0.0;
                // A main gross amount that does not parse counts as 0, so the remainder becomes
                // the negated sum of the existing splits.
                double.TryParse(cpi.mainBrutto, out mainBruttoD);
                System.Console.WriteLine("=> mainbrutto: " + cpi.mainBrutto);

                CultureInfo ci = settings.BaseSystemContext.CurrentCultureInfo;
                splitInfoExt = new SplitInfoExt();

                splitInfoExt.HEFT_ID = docUID;
                splitInfoExt.BUCHFLAG = 0;
                splitInfoExt.KOSTMENGE = cpi.kostmenge;

                double mwstD = 0.0;
                // The VAT rate is a percentage such as "19". A rate that does not parse counts as
                // 0, which gives a factor of 1 and equal net and gross amounts.
                double.TryParse(cpi.mwst, out mwstD);

                splitInfoExt.SH = cpi.sh;
                // Only "H" gives the sign -1; "S", an empty string, null or any other text gives
                // +1.
                int nSH = 1;
                switch (cpi.sh)	// S/H 
                {
                    case "S":
                    default:
                        break;

                    case "H":
                        nSH = -1;
                        break;
                }

                double nettoD = 0.0, bruttoD = 0.0;
                double mwstFaktor = 0.0;
                double restD;

                double umsatzD;

                // Remainder before this split. cpi.splitInfos must not be null: the loop in
                // CalcSumRest would throw, and the catch block would return that error.
                restD = CalcSumRest(mainBruttoD, cpi.splitInfos);

                splitInfoExt.MWST = mwstD;
                // Example: a rate of 19 gives the factor 1.19.
                mwstFaktor = 1 + mwstD / 100.0;

                umsatzD = 0.0;
                double.TryParse(cpi.umsatz, out umsatzD);
                // Gross branch when the signed amount matches the remainder within one cent.
                // Example: main 119, no splits, so rest 119; S with umsatz 119 gives |119 - 119| =
                // 0, so 119 is gross. For H the sign flips: rest -50 and H umsatz 50 give |-50 -
                // (-50)| = 0.
                if (Math.Abs(restD - nSH * umsatzD) < 0.01)
                {
                    bruttoD = umsatzD;
                    
                    double.TryParse(cpi.umsatz, out bruttoD);
                    // Net is gross divided by the factor and rounded to cents by adding half a
                    // cent and cutting off the rest. Example: 50 / 1.19 = 42.0168, then 4201.68 +
                    // 0.5 = 4202.18, cut to 4202, giving 42.02.
                    nettoD = bruttoD / (mwstFaktor);
                    nettoD = (Int32)(nettoD * 100 + 0.5) / 100.0;
                    // Formatting with two decimals and parsing back with the same culture ci gives
                    // the same cent value; if the parse fails, net becomes 0.
                    if (!double.TryParse(nettoD.ToString("F02", ci), NumberStyles.Float, ci, out nettoD))
                        nettoD = 0.0;
                }
                else
                {
                    // Net branch: the amount entered is net. Example: umsatz 50 at 19% gives 59.5,
                    // then 5950 + 0.5 = 5950.5, cut to 5950, giving 59.50.
                    nettoD = umsatzD;
                    bruttoD = nettoD * mwstFaktor;
                    bruttoD = (Int32)(bruttoD * 100 + 0.5) / 100.0;
                    // This parse and format pair uses the current thread culture on both sides, so
                    // the value survives it unchanged. The net branch above formats and parses
                    // with the system culture.
                    if (!double.TryParse(bruttoD.ToString("F02"), out bruttoD))
                        bruttoD = 0.0;
                }

                // The stored amounts carry the side sign, so CalcSumRest can just add up BRUTTO;
                // the VIEW amounts stay unsigned for display. Example: H with gross 59.50 stores
                // BRUTTO -59.50 and BRUTTOVIEW 59.50.
                splitInfoExt.NETTO = nSH * nettoD;
                splitInfoExt.BRUTTO = nSH * bruttoD;
                splitInfoExt.NETTOVIEW = nettoD;
                splitInfoExt.BRUTTOVIEW = bruttoD;

                splitInfoExt.WF_ID = wfUID;
                splitInfoExt.SL_BU = cpi.bu;

                Int64 nGkonto = 0;
                int nUKNr = -1;
                // Splits the counter-account string into an account number and a sub-account
                // number; the code below treats -1 as no sub-account.
                CHelpers.SplitGKonto(cpi.gkonto, out nGkonto, out nUKNr);

                bool isDorrinex = false;

                if (settings.BaseSystemContext.ConContext.Fibu == Uniarchiv.Context.FIBU.DORRINEX)
                    isDorrinex = true;
                else
                    isDorrinex = false;

                // A sub-account number is kept only for DORRINEX. For every other accounting system
                // UKNR stays unset, even if the counter-account string carries one.
                if (!isDorrinex)
                    nUKNr = -1;

                splitInfoExt.GKONTO = nGkonto;
                // With no sub-account, UKNR is not assigned and keeps the default of the new split
                // object.
                if (nUKNr != -1)
                    splitInfoExt.UKNR = nUKNr;

                splitInfoExt.GKONTO_BEZ_ = cpi.gkonto_bez;
                splitInfoExt.KOST1 = cpi.kost1;
                splitInfoExt.KOST_1_BEZ_ = cpi.kost1_bez;
                splitInfoExt.KOST2 = cpi.kost2;
                splitInfoExt.KOST_2_BEZ_ = cpi.kost2_bez;
                splitInfoExt.BUTEXT = cpi.text;
                splitInfoExt.BELEGFELD2 = cpi.beleg2;
                // Each SYS_STRING value is trimmed; a null value throws here, and the catch block
                // returns that error.
                splitInfoExt.SYS_STRING_01 = cpi.sys_string_01.Trim();
                splitInfoExt.SYS_STRING_02 = cpi.sys_string_02.Trim();
                splitInfoExt.SYS_STRING_03 = cpi.sys_string_03.Trim();
                splitInfoExt.SYS_STRING_04 = cpi.sys_string_04.Trim();
                splitInfoExt.SYS_STRING_05 = cpi.sys_string_05.Trim();
                splitInfoExt.SYS_STRING_06 = cpi.sys_string_06.Trim();
                splitInfoExt.SYS_STRING_07 = cpi.sys_string_07.Trim();
                splitInfoExt.SYS_STRING_08 = cpi.sys_string_08.Trim();
                splitInfoExt.SYS_STRING_09 = cpi.sys_string_09.Trim();
                splitInfoExt.SYS_STRING_10 = cpi.sys_string_10.Trim();
                splitInfoExt.SYS_DATUM_01 = cpi.sys_datum_01;
                splitInfoExt.SYS_DATUM_02 = cpi.sys_datum_02;
                splitInfoExt.SYS_DATUM_03 = cpi.sys_datum_03;
                splitInfoExt.SYS_DATUM_04 = cpi.sys_datum_04;
                splitInfoExt.SYS_DATUM_05 = cpi.sys_datum_05;
                // A new 32-digit hex GUID without hyphens, in upper case, becomes the row key used
                // by the hidden BU_SLPIT_GUID grid column.
                splitInfoExt.BU_SLPIT_GUID = Guid.NewGuid().ToString("N").ToUpper();
                // KUERZEL is the authenticated login name; it also serves as the ID for the user
                // lookup below.
                splitInfoExt.KUERZEL = this.User.Identity.Name;

                using (OdbcConnection sqlConGlobal = new OdbcConnection(settings.BaseSystemContext.ConContext.ConnStrUD))
                {
                    sqlConGlobal.Open();
                    // FULLNAME gets the user's combined display string; when the lookup reports an
                    // error, it falls back to the login name.
                    UserInfo userTmp = UAManagement.BBS.User.GetById(splitInfoExt.KUERZEL, sqlConGlobal);
                    if (userTmp.Error == null)
                    {
                        splitInfoExt.FULLNAME = userTmp.CombinedUserString;
                    }
                    else
                    {
                        splitInfoExt.FULLNAME = splitInfoExt.KUERZEL;
                    }
                }

                // ERSTELLT is the server's local time, not UTC.
                splitInfoExt.ERSTELLT = DateTime.Now;


                // Positions are 1-based and follow the existing splits: with two existing splits
                // the new one gets POS 3.
                splitInfoExt.POS = cpi.splitInfos.Length + 1;

                List<SplitInfo> tmpListSplits = new List<SplitInfo>();
                tmpListSplits.AddRange(cpi.splitInfos);
                tmpListSplits.Add(splitInfoExt);

                cpi.splitInfos = tmpListSplits.ToArray();
                // The remainder is computed with the new split included, so the client sees what
                // is still open after it. Example: main 119 and a new gross of 59.50 leave 59.50
                // with side S, formatted in the system culture.
                splitInfoExt.umsatzValue = GetUmsatz(tmpListSplits.ToArray(), mainBruttoD, ci);
                splitInfoExt.SH = cpi.sh;
            }
            catch (Exception ex)
            {
                // Unlike the other endpoints, an exception here does not give a 500; the message
                // goes into the result's Error, and the response is still OK.
                result.Error = new CManageError(ex.Message);
                return this.Ok(result);
            }

            result.ResultObject = splitInfoExt;


            return this.Ok(result);
        }

        /// <summary>
        /// Looks up a cost center by mandNr, kanzlei, the accounting system as a number, betriebNr,
        /// the cost center code and kostArt. Returns its BEZEICHNUNG, or an empty string when
        /// nothing is found or the lookup reports an error.
        /// </summary>
        public string GetKostenstellenDescription(int mandNr, int kanzlei, int betriebNr, string kostenstelle, int kostArt)
        {
            GlobalSettings settings = GlobalSettings.GetGlobalSettings();
            KostenStelleInfo kostenStelleInfo = new KostenStelleInfo();

            using (OdbcConnection sqlConGlobal = new OdbcConnection(settings.BaseSystemContext.ConContext.ConnStrUD))
            {
                sqlConGlobal.Open();
                kostenStelleInfo = CKostenStelle.GetByPKey(mandNr, kanzlei, (int)settings.BaseSystemContext.ConContext.Fibu, betriebNr, kostenstelle, kostArt, sqlConGlobal);

                if (kostenStelleInfo != null && kostenStelleInfo.Error == null)
                    return kostenStelleInfo.BEZEICHNUNG;
                else
                    return "";
            }
        }

        /// <summary>
        /// Looks up the description of a counter account given as a single string. With a
        /// sub-account number, it returns that sub-account's BEZEICHNUNG, or null when no
        /// sub-account matches. Without one, it returns the account's BEZEICHNUNG, or an empty
        /// string when the account is not found.
        /// </summary>
        private string GetDescription(int mandNr, int kanzlei, int betriebNr, string gkonto, GlobalSettings settings)
        {
            int nUKNr = -1;
            Int64 nGkonto = -1;
            CHelpers.SplitGKonto(gkonto, out nGkonto, out nUKNr);

            SachKontoInfo sachkontoInfo = null;
            using (OdbcConnection sqlConGlobal = new OdbcConnection(settings.BaseSystemContext.ConContext.ConnStrUD))
            {
                sqlConGlobal.Open();
                sachkontoInfo = SachKonto.GetById(mandNr, kanzlei, (int)settings.BaseSystemContext.ConContext.Fibu, betriebNr, nGkonto, sqlConGlobal);
            }

            string description = "";

            if (nUKNr != -1)
                description = sachkontoInfo.Unterkonten.Where(c => c.UKNR == nUKNr).Select(c => c.BEZEICHNUNG).FirstOrDefault();
            else if (sachkontoInfo != null)
                description = sachkontoInfo.BEZEICHNUNG;

            return description;
        }

        /// <summary>
        /// Same remainder rule as the CalcSumRest endpoint, S for a positive rest and H otherwise,
        /// but it formats with the culture passed in rather than a fixed German one.
        /// </summary>
        private UmsatzValues GetUmsatz(SplitInfo[] splitInfos, double dMainBrutto, CultureInfo ci)
        {
            UmsatzValues umsatzValues = new UmsatzValues();

            Double dRest = CalcSumRest(dMainBrutto, splitInfos);

            if (dRest > 0)
                umsatzValues.SH = "S";
            else
                umsatzValues.SH = "H";

            umsatzValues.Umsatz = dRest.ToString("F02", ci);

            return umsatzValues;
        }

        /// <summary>
        /// Subtracts the sum of the signed BRUTTO values from the main gross amount. H splits are
        /// negative, so they raise the remainder. Example: main 119 with splits of +50 and -20
        /// gives a sum of 30 and a rest of 89. An empty array returns the main amount unchanged.
        /// </summary>
        private double CalcSumRest(double dMainBrutto, SplitInfo[] splitInfos)
        {
            Double dSumBrutto = 0;

            foreach (var split in splitInfos)
            {
                dSumBrutto += split.BRUTTO;
            }

            return dMainBrutto - dSumBrutto;
        }



        //Index
        [Route("GetIndexFieldData/{sHeftId}")]
        [HttpGet]
        public IHttpActionResult GetIndexFieldData(String sHeftId)
        {
            // Loads every index part of document sHeftId and returns them together in one
            // CapIndexInfoObjects. A caller that fails the WebIndexAccess check gets 401 before
            // anything is loaded. Missing parts give null for the document index, extended index,
            // main booking and ZUGFeRD data, but empty arrays for splits, goods receipts and
            // orders, so the client must handle both forms. Any exception after construction
            // becomes a 500 carrying the exception.
            GlobalSettings settings = GlobalSettings.GetGlobalSettings();
            Uniarchiv.Common.SplitInfo[] splitInfos = new Uniarchiv.Common.SplitInfo[0];

            if (!WebIndexAccess.GetCapIndexAccess(settings.BaseSystemContext).Authorize(User, sHeftId, OAuthSettings.GetSecretIDBase64()))
                return Unauthorized();

            // The collection is built for this one document and must be loaded before any of its
            // parts are read.
            Uniarchiv.UACommon.ExtendedDocIndex.CapIndexCollection capIndexCollection = new Uniarchiv.UACommon.ExtendedDocIndex.CapIndexCollection(settings.BaseSystemContext, sHeftId, true,false,false,false,false,false,false,false);
            ObservableResult<CapIndexInfoObjects> result = new ObservableResult<CapIndexInfoObjects>(true);
            try
            {
                ((IExtendedDocIndex)capIndexCollection).Load();

                StringKeyValuePaarInfo[] docIndexInfoArray = null;
                if (capIndexCollection.DocIndex != null)
                    docIndexInfoArray = capIndexCollection.DocIndex.GetInfoData();

                StringKeyValuePaarInfo[] extDocIndexInfoArray = null;
                if (capIndexCollection.ExtDocIndex != null)
                    extDocIndexInfoArray = capIndexCollection.ExtDocIndex.GetInfoData();

                SysBuMainInfoBase buMainInfoBase = null;
                if (capIndexCollection.FibuMainIndex != null)
                    buMainInfoBase = capIndexCollection.FibuMainIndex.GetInfoData();

                if (capIndexCollection.FibuSplitIndex != null)
                    splitInfos = capIndexCollection.FibuSplitIndex.GetInfoData();

                WareneingangInfo[] wareneingangInfoArray = new WareneingangInfo[0];

                if (capIndexCollection.WareneingangIndex != null)
                    wareneingangInfoArray = capIndexCollection.WareneingangIndex.GetInfoData();

                BuWkInfoBase[] buWkInfoArray = new BuWkInfoBase[0];
                if (capIndexCollection.WawiOrders != null)
                    buWkInfoArray = capIndexCollection.WawiOrders.GetInfoData();
                
                ZUGPFeRDIndexInfo zugPFeRDIdxInfo = null;
                if (capIndexCollection.ZUGFeRD != null)
                    zugPFeRDIdxInfo = capIndexCollection.ZUGFeRD.GetInfoData();

                // The workflow history comes from a helper that gets the system context, not the
                // connection opened here.
                List<CWFHistoryEntry> wfHistoryEntries = new List<CWFHistoryEntry>();
                using (OdbcConnection sqlConGlobal = new OdbcConnection(settings.BaseSystemContext.ConContext.ConnStrUD))
                {
                    sqlConGlobal.Open();
                    wfHistoryEntries.AddRange(CIndexDataHelper.GetWFHistoryEntrysFromDocId(sHeftId, settings.BaseSystemContext));
                }
                
                // Each part is copied as read, so a null part stays null in the response.
                CapIndexInfoObjects capIdx = new CapIndexInfoObjects();
                capIdx.BuMainInfoBase = buMainInfoBase;
                capIdx.BuWkInfos = buWkInfoArray;
                capIdx.DocIndexInfos = docIndexInfoArray;
                capIdx.ExtDocIndexInfos = extDocIndexInfoArray;
                capIdx.SplitInfos = splitInfos;
                capIdx.WareneingangsInfos = wareneingangInfoArray;
                capIdx.ZUGPFeRDIndexInfo = zugPFeRDIdxInfo;
                capIdx.WfHistoryInfos = wfHistoryEntries.ToArray();

                result.ResultObject = capIdx;
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }

            return Ok(result);
        }

        /// <summary>
        /// Returns the same data as GetIndexFieldData for several documents, in
        /// ResultObjectCollection and in the order of sArrDocID. Every ID is authorized before any
        /// document is loaded, so one refused ID returns 401 with no data. A failure on any
        /// document aborts the whole call with a 500. An empty array gives an empty collection, and
        /// a repeated ID is loaded and returned twice.
        /// </summary>
        [Route("GetMultipleIndexFieldData")]
        [HttpPost]
        public IHttpActionResult GetMultipleIndexFieldData(string[] sArrDocID)
        {
            GlobalSettings settings = GlobalSettings.GetGlobalSettings();
            WebIndexAccess idxAccess = WebIndexAccess.GetCapIndexAccess(settings.BaseSystemContext);
            
            foreach (var sHeftId in sArrDocID) 
            {
                if (!idxAccess.Authorize(User, sHeftId, OAuthSettings.GetSecretIDBase64()))
                    return Unauthorized();
            }
            
            List<CapIndexInfoObjects> capIdxs = new List<CapIndexInfoObjects>();

            ObservableResult<CapIndexInfoObjects> result = new ObservableResult<CapIndexInfoObjects>(false);
            try
            {
                foreach (var sHeftId in sArrDocID)
                {
                    Uniarchiv.UACommon.ExtendedDocIndex.CapIndexCollection capIndexCollection = new Uniarchiv.UACommon.ExtendedDocIndex.CapIndexCollection(settings.BaseSystemContext, sHeftId, true, false, false, false, false, false, false, false);
                    ((IExtendedDocIndex)capIndexCollection).Load();

                    StringKeyValuePaarInfo[] docIndexInfoArray = null;
                    if (capIndexCollection.DocIndex != null)
                        docIndexInfoArray = capIndexCollection.DocIndex.GetInfoData();

                    StringKeyValuePaarInfo[] extDocIndexInfoArray = null;
                    if (capIndexCollection.ExtDocIndex != null)
                        extDocIndexInfoArray = capIndexCollection.ExtDocIndex.GetInfoData();

                    SysBuMainInfoBase buMainInfoBase = null;
                    if (capIndexCollection.FibuMainIndex != null)
                        buMainInfoBase = capIndexCollection.FibuMainIndex.GetInfoData();

                    // Created anew for each document, so a document without a split index gets an
                    // empty array instead of the splits of the one before.
                    Uniarchiv.Common.SplitInfo[] splitInfos = new Uniarchiv.Common.SplitInfo[0];
                    if (capIndexCollection.FibuSplitIndex != null)
                        splitInfos = capIndexCollection.FibuSplitIndex.GetInfoData();

                    WareneingangInfo[] wareneingangInfoArray = new WareneingangInfo[0];
                    if (capIndexCollection.WareneingangIndex != null)
                        wareneingangInfoArray = capIndexCollection.WareneingangIndex.GetInfoData();

                    BuWkInfoBase[] buWkInfoArray = new BuWkInfoBase[0];
                    if (capIndexCollection.WawiOrders != null)
                        buWkInfoArray = capIndexCollection.WawiOrders.GetInfoData();
                    
                    ZUGPFeRDIndexInfo zugPFeRDInfo = null;
                    if (capIndexCollection.ZUGFeRD != null)
                        zugPFeRDInfo = capIndexCollection.ZUGFeRD.GetInfoData();

                    List<CWFHistoryEntry> wfHistoryEntries = new List<CWFHistoryEntry>();
                    using (OdbcConnection sqlConGlobal = new OdbcConnection(settings.BaseSystemContext.ConContext.ConnStrUD))
                    {
                        sqlConGlobal.Open();
                        wfHistoryEntries.AddRange(CIndexDataHelper.GetWFHistoryEntrysFromDocId(sHeftId, settings.BaseSystemContext));
                    }

                    CapIndexInfoObjects capIdx = new CapIndexInfoObjects();
                    capIdx.BuMainInfoBase = buMainInfoBase;
                    capIdx.BuWkInfos = buWkInfoArray;
                    capIdx.DocIndexInfos = docIndexInfoArray;
                    capIdx.ExtDocIndexInfos = extDocIndexInfoArray;
                    capIdx.SplitInfos = splitInfos;
                    capIdx.WareneingangsInfos = wareneingangInfoArray;
                    capIdx.ZUGPFeRDIndexInfo = zugPFeRDInfo;
                    capIdx.WfHistoryInfos = wfHistoryEntries.ToArray();

                    capIdxs.Add(capIdx);
                }

                result.ResultObjectCollection = capIdxs.ToArray();
                // Error is cleared explicitly before the collection is returned.
                result.Error = null;
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }

            return Ok(result);
        }

        /// <summary>
        /// Returns the input fields for the index form of document sHeftId. A document whose target
        /// folder is the system invoice folder uses the main capture mask of the configured
        /// accounting system; any other document uses the fields of its target folder. Then the
        /// StaticCustomMask file, when set and present, decides which fields appear, in which order
        /// and where. A missing document, a lookup error or an accounting system without a mask
        /// name ends in a 500.
        /// </summary>
        [Route("GetIndexFieldDefinition/{sHeftId}")]
        [HttpGet]
        public IHttpActionResult GetIndexFieldDefinition(String sHeftId)
        {
            GlobalSettings settings = GlobalSettings.GetGlobalSettings();
            FeldInfo[] felderInfoArray = new FeldInfo[0];
            
            if (!WebIndexAccess.GetCapIndexAccess(settings.BaseSystemContext).Authorize(User, sHeftId, OAuthSettings.GetSecretIDBase64()))
                return Unauthorized();

            ObservableResult<FeldInfo[]> result = new ObservableResult<FeldInfo[]>(true);

            try
            {
                CDocumentData docTmp = null;
                
                using (OdbcConnection sqlConGlobal = new OdbcConnection(settings.BaseSystemContext.ConContext.ConnStrUD))
                {
                    sqlConGlobal.Open();
                    docTmp = UAManagement.Capture.Document.GetById(sHeftId, sqlConGlobal);
                    if (docTmp != null && docTmp.Error == null)
                    {
                        // The target folder ZIELARO decides between the accounting mask and the
                        // folder's own field list.
                        if (Ordner.IsSystemRechnungsordner(docTmp.ZIELARO))
                        {
                            string fibuMaskName = "";
                            // The main masks have their own names (DATEV, Dorrinex, WAC),
                            // different from the split masks used by the split methods.
                            switch (settings.BaseSystemContext.ConContext.Fibu)
                            {
                                case Uniarchiv.Context.FIBU.DATEV:
                                    fibuMaskName = "DATEV"; //es wird die ERFASSUNGSNAME aus FIB_ERFASSUNGSMASKEN
                                    break;

                                case Uniarchiv.Context.FIBU.DORRINEX:
                                    fibuMaskName = "Dorrinex"; //es wird die ERFASSUNGSNAME aus FIB_ERFASSUNGSMASKEN
                                    break;

                                case Uniarchiv.Context.FIBU.KEINE:
                                    fibuMaskName = "";
                                    break;

                                case Uniarchiv.Context.FIBU.WAC:
                                    fibuMaskName = "WAC"; //es wird die ERFASSUNGSNAME aus FIB_ERFASSUNGSMASKEN
                                    break;
                            }

                            if (string.IsNullOrWhiteSpace(fibuMaskName))
                                throw new NotSupportedException();

                            ErfMaskeInfo fibuMask = null;
                            ErfMaske.GetByName(fibuMaskName, sqlConGlobal, out fibuMask);
                            if (fibuMask != null)
                            {
                                foreach (FeldInfo feldInfo in fibuMask.Felder)
                                {
                                    feldInfo.ARO = docTmp.ZIELARO;
                                    // Horizontal positions are stretched by 1.2 and shifted about
                                    // 2 to the left, then cut to an integer; vertical starts stay
                                    // as they are. Example: XA 100 gives 120 - 2 = 118. YE is
                                    // derived from the field type through FieldHelper.
                                    feldInfo.XA = (int)(feldInfo.XA * 1.2 - (1.2 - 1.0) * 10);
                                    feldInfo.XE = (int)(feldInfo.XE * 1.2 - (1.2 - 1.0) * 10);
                                    feldInfo.YA = (int)(feldInfo.YA * 1.0 - 0.0 * 2);
                                    feldInfo.YE = FieldHelper.GetFieldYEFromType(feldInfo);
                                }

                                // The order of the returned fields comes from OrderByMaskPosition,
                                // applied after the coordinates are rewritten.
                                felderInfoArray = Feld.OrderByMaskPosition(fibuMask.Felder);
                            }

                        }
                        else
                        {
                            // For other folders, a null or empty field list leaves the empty array
                            // from the start of the method.
                            FeldInfo[] getFelderInfoArray = Feld.GetByOrdner(docTmp.ZIELARO, sqlConGlobal, false, false);
                            if (getFelderInfoArray != null && getFelderInfoArray.Length > 0)
                            {
                                felderInfoArray = Feld.OrderByMaskPosition(getFelderInfoArray);
                            }
                        }
                    }
                    else
                    {
                        // Both failure cases are thrown so that the catch block turns them into a
                        // 500; the message names the document ID or carries the lookup error.
                        if (docTmp == null)
                            throw new Exception(string.Format("Dokument mit ID: '{0}' existiert nicht.", sHeftId));
                        else
                            throw new Exception(docTmp.Error.ToString());
                    }

                    // The setting holds the name of a layout file; when it is empty, only the SYS_
                    // filter in the final else branch applies.
                    String customMaskFileName = SystemContextVarHelper.GetCHAR_WERTFromKey("StaticCustomMask", settings.BaseSystemContext.ConContext.ConnStrUD);
                    if (!string.IsNullOrWhiteSpace(customMaskFileName))
                    {
                        String fieldInputMaskConfigFile = string.Empty;
                        // DEF_SYNC is used only when it is set and the directory exists; otherwise
                        // the file is looked up under DEF_DATA.
                        if (!string.IsNullOrEmpty(settings.BaseSystemContext.Dirs.DEF_SYNC) && Directory.Exists(settings.BaseSystemContext.Dirs.DEF_SYNC))
                        {
                            fieldInputMaskConfigFile = Path.Combine(settings.BaseSystemContext.Dirs.DEF_SYNC, customMaskFileName);
                        }
                        else
                        {
                            fieldInputMaskConfigFile = Path.Combine(settings.BaseSystemContext.Dirs.DEF_DATA, customMaskFileName);
                        }

                        if (File.Exists(fieldInputMaskConfigFile))
                        {
                            // The main form takes only the entries whose name does not end in "
                            // Splitt"; the split form takes the rest. Sorting by TabIndex makes
                            // the form order follow the tab order in the file.
                            FieldElement[] fieldsFromFile = Feld.GetFieldInputMaskConfigData(fieldInputMaskConfigFile).Fields.Where(c => !c.Name.EndsWith(" Splitt")).OrderBy(c => c.TabIndex).ToArray();
                            List<FeldInfo> tmpFelderList = new List<FeldInfo>();
                            foreach (var fieldConfig in fieldsFromFile)
                            {
                                string fieldName = fieldConfig.Name;
                                // felderInfoArray stays empty for a non-invoice folder without
                                // fields or when the mask is missing, and then nothing is found.
                                FeldInfo feld = felderInfoArray.Where(c => c.TAG == fieldName).FirstOrDefault();

                                if (feld == null)
                                {
                                    // An SH entry has no field of its own. Instead it widens the
                                    // UMSATZ field already placed to SH's right edge, using the
                                    // unscaled file value, and only when UMSATZ comes earlier in
                                    // tab order.
                                    if (fieldName == "SH")
                                    {
                                        feld = tmpFelderList.Where(c => c.TAG.ToUpper() == "UMSATZ").FirstOrDefault();
                                        if (feld != null)
                                            feld.XE = fieldConfig.XE;
                                    }

                                    continue;
                                }

                                feld.ARO = docTmp.ZIELARO;
                                // File coordinates replace the mask coordinates with the same
                                // scaling as above. Example: XE 300 gives 360 - 2 = 358.
                                feld.XA = (int)(fieldConfig.XA * 1.2 - (1.2 - 1.0) * 10);
                                feld.XE = (int)(fieldConfig.XE * 1.2 - (1.2 - 1.0) * 10);
                                feld.YA = (int)(fieldConfig.YA * 1.0 - 0.0 * 2);
                                feld.YE = (int)(fieldConfig.YE * 1.0 - 0.0 * 2);

                                // TAG becomes the archive index key when there is one, otherwise
                                // the file entry name.
                                if (!string.IsNullOrWhiteSpace(feld.ArcIdxKey))
                                    feld.TAG = feld.ArcIdxKey;
                                else
                                    feld.TAG = fieldConfig.Name.Replace(" Splitt", "");

                                // The label from the file becomes both Name and Label of the
                                // field.
                                feld.Name = fieldConfig.Label;
                                feld.Label = fieldConfig.Label;
                                tmpFelderList.Add(feld);
                            }

                            // Only fields named in the file and found in the mask remain, in file
                            // tab order; all others are dropped.
                            felderInfoArray = tmpFelderList.ToArray();
                        }
                        else
                        {
                            // The layout file is configured but not found: SYS_STRING_ and
                            // SYS_DATUM_ fields are removed, and so is MWST, compared without
                            // regard to case.
                            List<FeldInfo> feldList = new List<FeldInfo>();
                            foreach (var feld in felderInfoArray)
                            {
                                if (!feld.Name.Contains("SYS_STRING_") && !feld.Name.Contains("SYS_DATUM_") && feld.Name.ToUpper() != "MWST")
                                {
                                    feldList.Add(feld);
                                }
                            }

                            felderInfoArray = feldList.ToArray();
                        }
                    }
                    else
                    {
                        // Without a layout file setting, only SYS_STRING_ and SYS_DATUM_ fields
                        // are removed, and MWST stays in the form.
                        List<FeldInfo> feldList = new List<FeldInfo>();
                        foreach (var feld in felderInfoArray)
                        {
                            if (!feld.Name.Contains("SYS_STRING_") && !feld.Name.Contains("SYS_DATUM_"))
                            {
                                feldList.Add(feld);
                            }
                        }

                        felderInfoArray = feldList.ToArray();
                    }

                    result.ResultObject = felderInfoArray;
                }
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }

            return Ok(result);
        }

        /// <summary>
        /// Writes idx as the index of DocId, then gets the document state from
        /// PruefePflichtfelderUD for the given mandNr, kanzlei and betriebNr, and returns both. The
        /// access check runs inside the try block: a refusal returns 401, while an exception, even
        /// one thrown by the check itself, becomes a 500.
        /// </summary>
        [Route("SaveCapIndex")]
        [HttpPost]
        public IHttpActionResult SaveCapIndex(int mandNr, int kanzlei, int betriebNr, String DocId, CapIndexInfoObjects idx)
        {
            GlobalSettings settings = GlobalSettings.GetGlobalSettings();
            System.Console.WriteLine("[" + this.ToString() + "]");
            ObservableResult<SaveIndexResult> observableResult = new ObservableResult<SaveIndexResult>(true);
            SaveIndexResult saveIndexResult = new SaveIndexResult();
            try
            {
                if (!WebIndexAccess.GetCapIndexAccess(settings.BaseSystemContext).Authorize(User, DocId, OAuthSettings.GetSecretIDBase64()))
                    return Unauthorized();

                // The result of UpdateIndex is passed back to the client unchanged.
                saveIndexResult.Result = CIndexDataHelper.UpdateIndex(DocId, idx, settings.BaseSystemContext);
                Uniarchiv.UACommonUD.DocState docState;
                // The state is determined only after UpdateIndex has returned and comes back
                // through the out parameter; if either call throws, no partial result is sent.
                Uniarchiv.UACommon.ExtendedDocIndex.CapIndexCollection.PruefePflichtfelderUD(DocId, settings.BaseSystemContext, mandNr, kanzlei, betriebNr, out docState);
                saveIndexResult.DocumentState = docState;
                observableResult.ResultObject = saveIndexResult;
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }

            return Ok(observableResult);
        }

        //split index
        [Route("GetSplitIndexFieldDefinition/{docUID}")]
        [HttpGet]
        public IHttpActionResult GetSplitIndexFieldDefinition(String docUID)
        {
            // Returns the input fields for the split form of document docUID, always built from
            // the split mask of the configured accounting system, whatever the document's folder.
            // With a StaticCustomMask file, only entries ending in " Splitt" are used. Unlike
            // GetIndexFieldDefinition, it sets only Name from the file label, not Label, and it
            // keeps MWST when the file is missing.
            GlobalSettings settings = GlobalSettings.GetGlobalSettings();

            if (!WebIndexAccess.GetCapIndexAccess(settings.BaseSystemContext).Authorize(User, docUID, OAuthSettings.GetSecretIDBase64()))
                return Unauthorized();

            FeldInfo[] felderInfoArray = new FeldInfo[0];

            ObservableResult<FeldInfo[]> result = new ObservableResult<FeldInfo[]>(true);

            try
            {
                CDocumentData docTmp = null;
                using (OdbcConnection sqlConGlobal = new OdbcConnection(settings.BaseSystemContext.ConContext.ConnStrUD))
                {
                    sqlConGlobal.Open();
                    docTmp = UAManagement.Capture.Document.GetById(docUID, sqlConGlobal);
                    string fibuMaskName = "";
                    switch (settings.BaseSystemContext.ConContext.Fibu)
                    {
                        case Uniarchiv.Context.FIBU.DATEV:
                            fibuMaskName = "DatevSplit"; //es wird die ERFASSUNGSNAME aus FIB_ERFASSUNGSMASKEN
                            break;

                        case Uniarchiv.Context.FIBU.DORRINEX:
                            fibuMaskName = "DorrinexSplit"; //es wird die ERFASSUNGSNAME aus FIB_ERFASSUNGSMASKEN
                            break;

                        case Uniarchiv.Context.FIBU.KEINE:
                            // KEINE leaves the name empty, so the exception below ends the call
                            // with a 500.
                            break;

                        case Uniarchiv.Context.FIBU.WAC:
                            fibuMaskName = "WACSplit"; //es wird die ERFASSUNGSNAME aus FIB_ERFASSUNGSMASKEN
                            break;
                    }

                    if (string.IsNullOrWhiteSpace(fibuMaskName))
                        throw new NotSupportedException();

                    ErfMaskeInfo fibuMask;
                    ErfMaske.GetByName(fibuMaskName, sqlConGlobal, out fibuMask);
                    // A missing split mask leaves the array empty, so no entry of a layout file
                    // can match afterwards.
                    if (fibuMask != null)
                    {
                        foreach (FeldInfo feldInfo in fibuMask.Felder)
                        {
                            feldInfo.ARO = docTmp.ZIELARO;
                            feldInfo.XA = (int)(feldInfo.XA * 1.2 - (1.2 - 1.0) * 10);
                            feldInfo.XE = (int)(feldInfo.XE * 1.2 - (1.2 - 1.0) * 10);
                            feldInfo.YA = (int)(feldInfo.YA * 1.0 - 0.0 * 2);
                            feldInfo.YE = FieldHelper.GetFieldYEFromType(feldInfo);
                        }

                        felderInfoArray = Feld.OrderByMaskPosition(fibuMask.Felder);
                    }

                    String customMaskFileName = SystemContextVarHelper.GetCHAR_WERTFromKey("StaticCustomMask", settings.BaseSystemContext.ConContext.ConnStrUD);
                    if (!string.IsNullOrWhiteSpace(customMaskFileName))
                    {
                        String fieldInputMaskConfigFile = string.Empty;
                        if (!string.IsNullOrEmpty(settings.BaseSystemContext.Dirs.DEF_SYNC) && Directory.Exists(settings.BaseSystemContext.Dirs.DEF_SYNC))
                        {
                            fieldInputMaskConfigFile = Path.Combine(settings.BaseSystemContext.Dirs.DEF_SYNC, customMaskFileName);
                        }
                        else
                        {
                            fieldInputMaskConfigFile = Path.Combine(settings.BaseSystemContext.Dirs.DEF_DATA, customMaskFileName);
                        }

                        if (File.Exists(fieldInputMaskConfigFile))
                        {
                            FieldElement[] fieldsFromFile = Feld.GetFieldInputMaskConfigData(fieldInputMaskConfigFile).Fields.Where(c => c.Name.EndsWith(" Splitt")).OrderBy(c => c.TabIndex).ToArray();
                            List<FeldInfo> tmpFelderList = new List<FeldInfo>();
                            foreach (var fieldConfig in fieldsFromFile)
                            {
                                // The suffix is removed before matching, so an entry named "UMSATZ
                                // Splitt" is matched to the mask field with TAG "UMSATZ".
                                string fieldName = fieldConfig.Name.Replace(" Splitt", "");
                                FeldInfo feld = felderInfoArray.Where(c => c.TAG == fieldName).FirstOrDefault();

                                if (feld == null)
                                {
                                    if (fieldName == "SH")
                                    {
                                        // Same SH rule as in the main form: the earlier UMSATZ
                                        // field is widened to SH's unscaled right edge.
                                        feld = tmpFelderList.Where(c => c.TAG.ToUpper() == "UMSATZ").FirstOrDefault();
                                        if (feld != null)
                                            feld.XE = fieldConfig.XE;
                                    }

                                    continue;
                                }

                                feld.ARO = docTmp.ZIELARO;
                                feld.XA = (int)(fieldConfig.XA * 1.2 - (1.2 - 1.0) * 10);
                                feld.XE = (int)(fieldConfig.XE * 1.2 - (1.2 - 1.0) * 10);
                                feld.YA = (int)(fieldConfig.YA * 1.0 - 0.0 * 2);
                                feld.YE = (int)(fieldConfig.YE * 1.0 - 0.0 * 2);

                                if (!string.IsNullOrWhiteSpace(feld.ArcIdxKey))
                                    feld.TAG = feld.ArcIdxKey;
                                else
                                    feld.TAG = fieldConfig.Name.Replace(" Splitt", "");

                                // Only Name takes the file label here; Label keeps its value from
                                // the mask.
                                feld.Name = fieldConfig.Label;
                                tmpFelderList.Add(feld);
                            }

                            felderInfoArray = tmpFelderList.ToArray();
                        }
                        else
                        {
                            // Without the layout file, only SYS_STRING_ and SYS_DATUM_ fields are
                            // removed, and MWST stays in the split form.
                            List<FeldInfo> feldList = new List<FeldInfo>();
                            foreach (var feld in felderInfoArray)
                            {
                                if (!feld.Name.Contains("SYS_STRING_") && !feld.Name.Contains("SYS_DATUM_"))
                                {
                                    feldList.Add(feld);
                                }
                            }

                            felderInfoArray = feldList.ToArray();
                        }
                    }
                    else
                    {
                        List<FeldInfo> feldList = new List<FeldInfo>();
                        foreach (var feld in felderInfoArray)
                        {
                            if (!feld.Name.Contains("SYS_STRING_") && !feld.Name.Contains("SYS_DATUM_"))
                            {
                                feldList.Add(feld);
                            }
                        }

                        felderInfoArray = feldList.ToArray();
                    }

                    result.ResultObject = felderInfoArray;
                }
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }

            return Ok(result);
        }
    }
}
