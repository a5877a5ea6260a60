/*
 * Excel worksheet functions that look up texts, cost weights, lengths of stay and fee amounts for
 * medical codes in a read-only SQLite file chosen by year. Excel loads the add-in and calls
 * AutoOpen and AutoClose around its life, while OpenDB must run first to open the file and build
 * one shared, parameterised command per query. Each worksheet function then writes its code (and
 * sometimes a department type) into its command's parameters, runs it and returns the scalar
 * result. Some functions normalise the code first or turn a missing row into #VALUE!. DRG_BReff
 * reads a whole row and derives an adjusted weight from the stay length.
 */
using System;
using ExcelDna.Integration;
using ExcelDna.IntelliSense;
using System.Data.SQLite;
using System.Text.RegularExpressions;
using System.Data;
using System.Windows.Forms;

namespace CodeText
{
    /// <summary>
    /// Holds all state in static fields, so every worksheet function and OpenDB share one
    /// connection and one set of commands per Excel process; the instance exists only so Excel-DNA
    /// can call AutoOpen and AutoClose.
    /// </summary>
    public class DataClass : IExcelAddIn
    {
        /// <summary>
        /// Add-in version string that CodeTextInfo reports next to the database version.
        /// </summary>
        private static string CODETEXTVERSION = "2026.2";
        static private string DataBaseVersion;
        /// <summary>
        /// Year suffixes for the database file names; OpenDB uses its argument as an index here, so
        /// index 3 opens "Codes2024.sqlite", and an index outside 0 to 5 throws
        /// IndexOutOfRangeException before any connection is built.
        /// </summary>
        public static string[] dbNameIndex = [ "2021", "2022", "2023", "2024", "2025", "2026"];

        /// <summary>
        /// Directory of the loaded XLL plus a "DB" subfolder, ending in a backslash so OpenDB can
        /// append the file name directly.
        /// </summary>
        static private string _databasePath = ExcelDnaUtil.XllPathInfo.DirectoryName + @"\DB\";
        /// <summary>
        /// Kept after OpenDB so CodeTextInfo can show which file is in use.
        /// </summary>
        static private string _connString;

        /// <summary>
        /// The single open connection; every command below is bound to it, so replacing it in
        /// OpenDB means every command must be rebuilt as well.
        /// </summary>
        static private SQLiteConnection _connection;

        /// <summary>
        /// One prepared command per lookup, created in OpenDB and reused by its worksheet function
        /// on every call; each call overwrites the parameter values before executing, so nothing
        /// from an earlier call carries over.
        /// </summary>
        static private SQLiteCommand _icdTextCommand;
        static private SQLiteCommand _icd4TextCommand;
        static private SQLiteCommand _icd3TextCommand;
        static private SQLiteCommand _opsTextCommand;
        static private SQLiteCommand _ops5TextCommand;
        static private SQLiteCommand _ops4TextCommand;
        static private SQLiteCommand _drgTextCommand;
        static private SQLiteCommand _adrgTextCommand;
        static private SQLiteCommand _drg_BRCommand;
        static private SQLiteCommand _drgPartitionCommand;
        static private SQLiteCommand _drg_VWDCommand;
        static private SQLiteCommand _drg_OGCommand;
        static private SQLiteCommand _drg_UGCommand;
        static private SQLiteCommand _drg_OGBRCommand;
        static private SQLiteCommand _drg_UGBRCommand;
        static private SQLiteCommand _drg_VBRCommand;
        static private SQLiteCommand _drg_BReffCommand;
        static private SQLiteCommand _drg_VCommand;
        static private SQLiteCommand _drg_WACommand;
        static private SQLiteCommand _hdrgWertCommand;
        static private SQLiteCommand _lgrpTextCommand;
        static private SQLiteCommand _nrwgrpTextCommand;
        static private SQLiteCommand _pfl_BRCommand;

        static private SQLiteCommand _mdcTextCommand;
        static private SQLiteCommand _zeTextCommand;
        static private SQLiteCommand _zeWertCommand;
        static private SQLiteCommand _peppTextCommand;
        static private SQLiteCommand _eartCommand;
        static private SQLiteCommand _fabtCommand;

        /// <summary>
        /// Reads the SQLite user_version header value once per OpenDB call.
        /// </summary>
        static private SQLiteCommand _db_VersionCommand;

        /// <summary>
        /// Excel-DNA calls this when the add-in loads; it only starts the IntelliSense helper, so
        /// the database is not opened here.
        /// </summary>
        public void AutoOpen()
        {
            IntelliSenseServer.Install();
        }

        /// <summary>
        /// Counterpart of AutoOpen; it leaves the connection as it is.
        /// </summary>
        public void AutoClose()
        {
            IntelliSenseServer.Uninstall();
        }

        /// <summary>
        /// Switches the add-in to the database for one year: closes any earlier connection, opens
        /// the chosen file read-only, and only after a successful open builds every command and
        /// reads the database version. On an open failure it shows a message box and returns early,
        /// so the commands are not rebuilt.
        /// </summary>
        public static void OpenDB(int dbIndex)
        {
            // Closing first keeps at most one connection open when OpenDB is called again with
            // another year.
            if (_connection != null)
            {
                _connection.Close();
                _connection.Dispose();
            }
            // A path that begins with a backslash is a network share path. Its leading backslash
            // pair is doubled before it goes into the connection string; _databasePath itself
            // stays as it is, so a later call doesn't double it again.
            String databasePath = _databasePath;
            if (databasePath.StartsWith(@"\"))
            {
                databasePath = @"\\" + databasePath;
            }

            // With an empty prefix and dbIndex 5 this yields "Data
            // Source=...\DB\Codes2026.sqlite;Read Only=True;"; read-only mode means no function
            // here can change the file.
            _connString = "Data Source=" + databasePath + "Codes" + dbNameIndex[dbIndex] + ".sqlite;Read Only=True;";
            _connection = new SQLiteConnection(_connString);
            try
            {
                _connection.Open();
            }
            catch (SQLiteException ex)
            {
                String MeldungsText;
                // CantOpen is returned when the file is missing or cannot be reached.
                if (ex.ResultCode == SQLiteErrorCode.CantOpen)
                    MeldungsText = @"Die Datenbank wurde nicht gefunden. " + "\r\nBitte überprüfen Sie die Installation! \r\nPfad: " + _databasePath;
                else
                    MeldungsText = "Ein unbekannter Fehler ist beim Öffnen der Datenbank aufgetreten" + " \r\nFehlerkode: " + ex.ErrorCode.ToString();
                System.Windows.Forms.MessageBox.Show(MeldungsText, @"CodeText-Fehler", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return;
            }

            // Every lookup below binds a named parameter instead of concatenating the code into
            // the SQL, so quotes or other characters in a cell value cannot change the query text.
            _icdTextCommand = new SQLiteCommand("SELECT Bezeichnung FROM ICD10 WHERE Code = @Code", _connection);
            _icdTextCommand.Parameters.Add("@Code", DbType.String);

            _icd4TextCommand = new SQLiteCommand("SELECT Bezeichnung FROM ICD_4st WHERE Code = @Code", _connection);
            _icd4TextCommand.Parameters.Add("@Code", DbType.String);

            _icd3TextCommand = new SQLiteCommand("SELECT Bezeichnung FROM ICD_3st WHERE Code = @Code", _connection);
            _icd3TextCommand.Parameters.Add("@Code", DbType.String);

            _opsTextCommand = new SQLiteCommand("SELECT Bezeichnung FROM OPS WHERE Code = @Code", _connection);
            _opsTextCommand.Parameters.Add("@Code", DbType.String);

            _ops5TextCommand = new SQLiteCommand("SELECT Bezeichnung FROM OPS_5st WHERE Code = @Code", _connection);
            _ops5TextCommand.Parameters.Add("@Code", DbType.String);

            _ops4TextCommand = new SQLiteCommand("SELECT Bezeichnung FROM OPS_4st WHERE Code = @Code", _connection);
            _ops4TextCommand.Parameters.Add("@Code", DbType.String);

            _drgTextCommand = new SQLiteCommand("SELECT Bezeichnung FROM GDRGText WHERE Code = @Code", _connection);
            _drgTextCommand.Parameters.Add("@Code", DbType.String);

            // The GDRGData queries filter on both the code and the department type, so one DRG can
            // have a separate row per department type and the caller picks one with Abteilungsart.
            _drg_BRCommand = new SQLiteCommand("SELECT BR FROM GDRGData WHERE Code = @Code AND Abteilungsart = @Abteilungsart", _connection);
            _drg_BRCommand.Parameters.Add("@Code", DbType.String);
            _drg_BRCommand.Parameters.Add("@Abteilungsart", DbType.Int32);

            _drg_VWDCommand = new SQLiteCommand("SELECT MVWD FROM GDRGData WHERE Code = @Code AND Abteilungsart = @Abteilungsart", _connection);
            _drg_VWDCommand.Parameters.Add("@Code", DbType.String);
            _drg_VWDCommand.Parameters.Add("@Abteilungsart", DbType.Int32);

            _drg_OGCommand = new SQLiteCommand("SELECT OGVWD FROM GDRGData WHERE Code = @Code AND Abteilungsart = @Abteilungsart", _connection);
            _drg_OGCommand.Parameters.Add("@Code", DbType.String);
            _drg_OGCommand.Parameters.Add("@Abteilungsart", DbType.Int32);

            _drg_OGBRCommand = new SQLiteCommand("SELECT [BR-OGVWD] FROM GDRGData WHERE Code = @Code AND Abteilungsart = @Abteilungsart", _connection);
            _drg_OGBRCommand.Parameters.Add("@Code", DbType.String);
            _drg_OGBRCommand.Parameters.Add("@Abteilungsart", DbType.Int32);

            _drg_UGCommand = new SQLiteCommand("SELECT UGVWD FROM GDRGData WHERE Code = @Code AND Abteilungsart = @Abteilungsart", _connection);
            _drg_UGCommand.Parameters.Add("@Code", DbType.String);
            _drg_UGCommand.Parameters.Add("@Abteilungsart", DbType.Int32);

            _drg_UGBRCommand = new SQLiteCommand("SELECT [BR-UGVWD] FROM GDRGData WHERE Code = @Code AND Abteilungsart = @Abteilungsart", _connection);
            _drg_UGBRCommand.Parameters.Add("@Code", DbType.String);
            _drg_UGBRCommand.Parameters.Add("@Abteilungsart", DbType.Int32);

            _drg_VBRCommand = new SQLiteCommand("SELECT Verlegung FROM GDRGData WHERE Code = @Code AND Abteilungsart = @Abteilungsart", _connection);
            _drg_VBRCommand.Parameters.Add("@Code", DbType.String);
            _drg_VBRCommand.Parameters.Add("@Abteilungsart", DbType.Int32);

            _adrgTextCommand = new SQLiteCommand("SELECT Bezeichnung FROM ADRG WHERE Code = @Code", _connection);
            _adrgTextCommand.Parameters.Add("@Code", DbType.String);

            _drgPartitionCommand = new SQLiteCommand("SELECT Partition FROM GDRGText WHERE Code = @Code", _connection);
            _drgPartitionCommand.Parameters.Add("@Code", DbType.String);

            _zeTextCommand = new SQLiteCommand("SELECT Bezeichnung FROM ZE WHERE ZE = @Code", _connection);
            _zeTextCommand.Parameters.Add("@Code", DbType.String);

            _zeWertCommand = new SQLiteCommand("SELECT Betrag FROM ZE WHERE ZE = @Code", _connection);
            _zeWertCommand.Parameters.Add("@Code", DbType.String);

            _hdrgWertCommand = new SQLiteCommand("SELECT Betrag FROM HDRG WHERE Code = @Code", _connection);
            _hdrgWertCommand.Parameters.Add("@Code", DbType.String);

            _lgrpTextCommand = new SQLiteCommand("SELECT Bezeichnung FROM Leistungsgruppen WHERE Code = @Code", _connection);
            _lgrpTextCommand.Parameters.Add("@Code", DbType.String);

            _nrwgrpTextCommand = new SQLiteCommand("SELECT Bezeichnung FROM LGruppenNRW WHERE Code = @Code", _connection);
            _nrwgrpTextCommand.Parameters.Add("@Code", DbType.String);

            _drg_VCommand = new SQLiteCommand("SELECT VFP FROM GDRGText WHERE Code = @Code", _connection);
            _drg_VCommand.Parameters.Add("@Code", DbType.String);

            _drg_WACommand = new SQLiteCommand("SELECT WAFP FROM GDRGText WHERE Code = @Code", _connection);
            _drg_WACommand.Parameters.Add("@Code", DbType.String);

            _eartCommand = new SQLiteCommand("SELECT Bezeichnung FROM Entlassart WHERE Code = @Code", _connection);
            _eartCommand.Parameters.Add("@Code", DbType.String);

            _fabtCommand = new SQLiteCommand("SELECT Bezeichnung FROM Fachabteilungen WHERE Code = @Code", _connection);
            _fabtCommand.Parameters.Add("@Code", DbType.String);

            _pfl_BRCommand = new SQLiteCommand("SELECT PflegeBR FROM GDRGText WHERE Code = @Code", _connection);
            _pfl_BRCommand.Parameters.Add("@Code", DbType.String);

            _mdcTextCommand = new SQLiteCommand("SELECT Bezeichnung FROM MDC WHERE Code = @Code", _connection);
            _mdcTextCommand.Parameters.Add("@Code", DbType.String);

            _peppTextCommand = new SQLiteCommand("SELECT Bezeichnung FROM PEPP WHERE PEPP = @PEPP", _connection);
            _peppTextCommand.Parameters.Add("@PEPP", DbType.String);

            // Column order here is fixed because DRG_BReff reads the values by position 0 to 6;
            // reordering the SELECT list would silently swap weights and limits.
            _drg_BReffCommand = new SQLiteCommand("SELECT BR, MVWD, UGVWD, [BR-UGVWD], OGVWD, [BR-OGVWD], Verlegung FROM GDRGData WHERE Code = @Code AND Abteilungsart = @Abteilungsart", _connection);
            _drg_BReffCommand.Parameters.Add("@Code", DbType.String);
            _drg_BReffCommand.Parameters.Add("@Abteilungsart", DbType.Int32);

            // user_version is a plain integer stored in the file header, so this works on any
            // table layout.
            _db_VersionCommand = new SQLiteCommand("pragma user_version;", _connection);
            // The integer is turned into a year and sub-version: a stored 2601 becomes "202601"
            // after inserting "20" and then "2026.01" after inserting the dot at position 4.
            DataBaseVersion = _db_VersionCommand.ExecuteScalar().ToString();
            DataBaseVersion = DataBaseVersion.Insert(0, "20");
            DataBaseVersion = DataBaseVersion.Insert(4, ".");

        }

        /// <summary>
        /// Strips every character that is not a word character (letters, digits and underscore) and
        /// upper-cases the rest, so "a09.9" and "A09.9 " both become "A099" before the lookup.
        /// </summary>
        private static String NormICD(String ICDCode)
        {
            // Alle nicht-alphanumerischen Zeichen entfernen, in Großbuchstaben wandeln
            return Regex.Replace(ICDCode, @"[^\w]", "").ToUpper();
        }
        /// <summary>
        /// Applies the same rule as NormICD to OPS codes, so "5-470.1" becomes "54701".
        /// </summary>
        private static String NormOPS(String OPSCode)
        {
            // Alle nicht-alphanumerischen Zeichen entfernen, in Großbuchstaben wandeln
            return Regex.Replace(OPSCode, @"[^\w]", "").ToUpper();
        }
        /// <summary>
        /// The prefix "ZE" is removed in any case, so "ZE01.01" and "ze01.01" both become "0101".
        /// </summary>
        private static String NormZE(String ZECode)
        {
            // Anfängliches "ZE" entfernen (falls angegeben)
            if (ZECode.StartsWith("ZE", StringComparison.OrdinalIgnoreCase))
            {
                // Drops the first two characters only after the case-insensitive check above, so a
                // code like "Z01" keeps its "Z".
                ZECode = ZECode.Substring(2, (ZECode.Length - 2));
            }

            // Alle nicht-alphanumerischen Zeichen entfernen, in Großbuchstaben wandeln
            return Regex.Replace(ZECode, @"[^\w]", "").ToUpper();

        }

        /// <summary>
        /// Returns whatever ExecuteScalar yields: the text, or null when no row matches, without
        /// mapping it to an Excel error as the DRG text functions do.
        /// </summary>
        [ExcelFunction(Name = "ICDText", Description = "Liefert den Text zu einem ICD10-Kode", Category = "CodeText")]
        public static object ICDText([ExcelArgument(Name = "ICDKode")] String ICDKode)
        {
            // Normalising here means the table must store codes without dots or dashes and in
            // upper case for a match.
            _icdTextCommand.Parameters["@Code"].Value = NormICD(ICDKode);
            object returnValue = _icdTextCommand.ExecuteScalar();
            return returnValue;
        }

        [ExcelFunction(Name = "ICD4Text", Description = "Liefert den Text zu einem vierstelligen ICD10-Kode", Category = "CodeText")]
        public static Object ICD4Text([ExcelArgument(Name = "ICDKode")] String ICDKode)
        {
            _icd4TextCommand.Parameters["@Code"].Value = NormICD(ICDKode);
            Object returnValue = _icd4TextCommand.ExecuteScalar();
            return returnValue;
        }

        [ExcelFunction(Name = "ICD3Text", Description = "Liefert den Text zu einem dreistelligen ICD10-Kode", Category = "CodeText")]
        public static Object ICD3Text([ExcelArgument(Name = "ICDKode")] String ICDKode)
        {
            _icd3TextCommand.Parameters["@Code"].Value = NormICD(ICDKode);
            Object returnValue = _icd3TextCommand.ExecuteScalar();
            return returnValue;
        }

        [ExcelFunction(Name = "OPSText", Description = "Liefert den Text zu einem OPS-Kode", Category = "CodeText")]
        public static Object OPSText([ExcelArgument(Name = "OPSKode")] String OPSKode)
        {
            _opsTextCommand.Parameters["@Code"].Value = NormOPS(OPSKode);
            Object returnValue = _opsTextCommand.ExecuteScalar();
            return returnValue;
        }

        [ExcelFunction(Name = "OPS5Text", Description = "Liefert den Text zu einem fünfstelligen OPS-Kode", Category = "CodeText")]
        public static Object OPS5Text([ExcelArgument(Name = "OPSKode")] String OPSKode)
        {
            _ops5TextCommand.Parameters["@Code"].Value = NormOPS(OPSKode);
            Object returnValue = _ops5TextCommand.ExecuteScalar();
            return returnValue;
        }

        [ExcelFunction(Name = "OPS4Text", Description = "Liefert den Text zu einem vierstelligen OPS-Kode", Category = "CodeText")]
        public static Object OPS4Text([ExcelArgument(Name = "OPSKode")] String OPSKode)
        {
            _ops4TextCommand.Parameters["@Code"].Value = NormOPS(OPSKode);
            Object returnValue = _ops4TextCommand.ExecuteScalar();
            return returnValue;
        }

        [ExcelFunction(Name = "ADRGText", Description = "Liefert die Bezeichnung einer ADRG", Category = "CodeText")]
        public static Object ADRGText([ExcelArgument(Name = "ADRGKode")] String ADRGKode)
        {
            // ADRG, DRG, partition and MDC codes are passed on exactly as typed, with no
            // normalisation.
            _adrgTextCommand.Parameters["@Code"].Value = ADRGKode;
            Object returnValue = _adrgTextCommand.ExecuteScalar();
            // ExecuteScalar gives null when no row matches, and that case becomes #VALUE! in the
            // cell.
            if (returnValue == null)
                return ExcelError.ExcelErrorValue;
            else
                return returnValue;
        }

        [ExcelFunction(Name = "Partition", Description = "Liefert die Partition einer DRG", Category = "CodeText")]
        public static Object Partition([ExcelArgument(Name = "DRGKode")] String DRGKode)
        {
            _drgPartitionCommand.Parameters["@Code"].Value = DRGKode;
            Object returnValue = _drgPartitionCommand.ExecuteScalar();
            if (returnValue == null)
                return ExcelError.ExcelErrorValue;
            else
                return returnValue;
        }

        [ExcelFunction(Name = "DRGText", Description = "Liefert die Bezeichnung einer DRG", Category = "CodeText")]
        public static Object DRGText([ExcelArgument(Name = "DRGKode")] String DRGKode)
        {
            _drgTextCommand.Parameters["@Code"].Value = DRGKode;
            Object returnValue = _drgTextCommand.ExecuteScalar();
            if (returnValue == null)
                return ExcelError.ExcelErrorValue;
            else
                return returnValue;
        }

        /// <summary>
        /// Returns the weight column from the row chosen by code and department type, with no
        /// mapping of a missing row.
        /// </summary>
        [ExcelFunction(Name = "DRG_BR", Description = "Liefert die Bewertungsrelation einer DRG", Category = "CodeText")]
        public static Object DRG_BR(
            [ExcelArgument(Name = "DRGKode")] String DRGKode,
            [ExcelArgument(Name = "(Abteilungsart)", Description = "Typ der Fachabteilung (Haupt/Beleg etc)")] Int32 Abteilungsart = 0
            )
        {
            _drg_BRCommand.Parameters["@Code"].Value = DRGKode;
            _drg_BRCommand.Parameters["@Abteilungsart"].Value = Abteilungsart;
            Object returnValue = _drg_BRCommand.ExecuteScalar();
            return returnValue;
        }

        /// <summary>
        /// Derives the effective cost weight for a stay length from one GDRGData row, applying in
        /// order the transfer deduction, then the upper-limit surcharge, then the lower-limit
        /// deduction. Only the first rule that fires is applied.
        /// </summary>
        [ExcelFunction(Name = "DRG_BReff", Description = "Liefert die effektive Bewertungsrelation einer DRG", Category = "CodeText")]
        public static Object DRG_BReff(
            [ExcelArgument(Name = "DRGKode")] String DRGKode,
            [ExcelArgument(Name = "Verweildauer")] Int32 Verweildauer,
            [ExcelArgument(Name = "(Verlegung)", Description = "Wahr/Falsch")] Boolean Verlegung = false,
            [ExcelArgument(Name = "(Abteilungsart)", Description = "Typ der Fachabteilung (Haupt/Beleg etc))")] Int32 Abteilungsart = 0
            )
        {
            //Vorab-check auf unsinnige Verweildauer
            if (Verweildauer < 1)
                return ExcelError.ExcelErrorNum;

            #region Deklaration von Variablen
            // Nullable values let the rules below tell a limit that is absent in the database
            // (NULL column) apart from a stored zero.
            double? MVWD = null;
            double? BR = null;
            int? OGVWD = null;
            double? OGDIFF = null;
            int? UGVWD = null;
            double? UGDIFF = null;
            double? V_LOS = null;
            #endregion

            // Code and department type select the row; when several rows match, only the first one
            // read is used.
            _drg_BReffCommand.Parameters["@Code"].Value = DRGKode;
            _drg_BReffCommand.Parameters["@Abteilungsart"].Value = Abteilungsart;
            using (SQLiteDataReader reader = _drg_BReffCommand.ExecuteReader())
            {
                // Read moves to the first row if there is one; HasRows is checked afterwards and
                // is false when the query found nothing, giving #VALUE!.
                reader.Read();
                if (!reader.HasRows) return ExcelError.ExcelErrorValue;
                // Weight and mean stay are read without a DBNull check, so this code expects both
                // columns to be filled in every row.
                BR = reader.GetDouble(0);
                MVWD = reader.GetDouble(1);
                // Lower limit, its per-day deduction, upper limit, its per-day surcharge and the
                // per-day transfer deduction stay null when their column is NULL, which disables
                // the matching rule below.
                if (!reader.IsDBNull(2)) UGVWD = reader.GetInt32(2);
                if (!reader.IsDBNull(3)) UGDIFF = reader.GetDouble(3);
                if (!reader.IsDBNull(4)) OGVWD = reader.GetInt32(4);
                if (!reader.IsDBNull(5)) OGDIFF = reader.GetDouble(5);
                if (!reader.IsDBNull(6)) V_LOS = reader.GetDouble(6);
            }

            // The transfer rule runs only when the caller passes TRUE and is checked before the
            // limits, so a short transferred stay never reaches the lower-limit rule.
            if (Verlegung)
            {
                // Mean stay is rounded half away from zero, so 4.5 days becomes 5 and 4.4 becomes
                // 4.
                int roundMVWD = Convert.ToInt32(Math.Round((double)MVWD, 0, MidpointRounding.AwayFromZero));
                // Deducts per day short of the rounded mean: BR 1.0, rounded mean 5, stay 3 and
                // per-day value 0.1 give 1.0 - 2 × 0.1 = 0.8. If the stay is not shorter or the
                // value is null, control falls through to the limit rules.
                if (Verweildauer < roundMVWD && V_LOS != null) return BR - (roundMVWD - Verweildauer) * V_LOS;
            }
            // Surcharge counts the limit day itself: upper limit 10, stay 12 and per-day value
            // 0.05 give BR + (12 - 10 + 1) × 0.05 = BR + 0.15. A null limit makes the lifted
            // comparison false, so the rule is skipped.
            if (Verweildauer >= OGVWD && OGVWD is not null) return BR + (Verweildauer - (int)OGVWD + 1) * (double)OGDIFF;
            // Deduction also counts the limit day: lower limit 2, stay 1 and per-day value 0.2
            // give BR - (2 - 1 + 1) × 0.2 = BR - 0.4. Stays between both limits return the plain
            // weight.
            if (Verweildauer <= UGVWD && UGVWD is not null) return BR - ((int)UGVWD - Verweildauer + 1) * (double)UGDIFF;
            else return BR;
        }

        /// <summary>
        /// Reads the care weight from GDRGText, so unlike the GDRGData lookups it takes no
        /// department type.
        /// </summary>
        [ExcelFunction(Name = "PFL_BR", Description = "Liefert die Pflege-Bewertungsrelation einer DRG", Category = "CodeText")]
        public static Object PFL_BR(
            [ExcelArgument(Name = "DRGKode")] String DRGKode)
        {
            _pfl_BRCommand.Parameters["@Code"].Value = DRGKode;
            Object returnValue = _pfl_BRCommand.ExecuteScalar();
            return returnValue;
        }

        /// <summary>
        /// Returns the mean stay for the row picked by code and department type; DRG_BReff rounds
        /// this same column for its transfer rule.
        /// </summary>
        [ExcelFunction(Name = "DRG_VWD", Description = "Liefert die mittlere Verweildauer einer DRG", Category = "CodeText")]
        public static Object DRG_VWD(
            [ExcelArgument(Name = "DRGKode", Description = "Ein DRG-Kode")] String DRGKode,
            [ExcelArgument(Name = "(Abteilungsart)", Description = "Typ der Fachabteilung (Haupt/Beleg etc)")] Int32 Abteilungsart = 0
            )
        {
            _drg_VWDCommand.Parameters["@Code"].Value = DRGKode;
            _drg_VWDCommand.Parameters["@Abteilungsart"].Value = Abteilungsart;
            Object returnValue = _drg_VWDCommand.ExecuteScalar();
            return returnValue;
        }

        /// <summary>
        /// Returns the upper stay limit that DRG_BReff compares the stay against.
        /// </summary>
        [ExcelFunction(Name = "DRG_OG", Description = "Liefert die obere Grenzverweildauer einer DRG", Category = "CodeText")]
        public static Object DRG_OG(
            [ExcelArgument(Name = "DRGKode", Description = "Ein DRG-Kode")] String DRGKode,
            [ExcelArgument(Name = "(Abteilungsart)", Description = "Typ der Fachabteilung (Haupt/Beleg etc)")] Int32 Abteilungsart = 0
            )
        {
            _drg_OGCommand.Parameters["@Code"].Value = DRGKode;
            _drg_OGCommand.Parameters["@Abteilungsart"].Value = Abteilungsart;
            Object returnValue = _drg_OGCommand.ExecuteScalar();
            return returnValue;
        }

        /// <summary>
        /// Returns the per-day surcharge that DRG_BReff multiplies by the days from the upper limit
        /// onward.
        /// </summary>
        [ExcelFunction(Name = "DRG_OGBR", Description = "Liefert die Bewertungsrelation der OGV einer DRG", Category = "CodeText")]
        public static Object DRG_OGBR(
            [ExcelArgument(Name = "DRGKode", Description = "Ein DRG-Kode")] String DRGKode,
            [ExcelArgument(Name = "(Abteilungsart)", Description = "Typ der Fachabteilung (Haupt/Beleg etc)")] Int32 Abteilungsart = 0
            )
        {
            _drg_OGBRCommand.Parameters["@Code"].Value = DRGKode;
            _drg_OGBRCommand.Parameters["@Abteilungsart"].Value = Abteilungsart;
            Object returnValue = _drg_OGBRCommand.ExecuteScalar();
            return returnValue;
        }

        /// <summary>
        /// Returns the lower stay limit that DRG_BReff compares the stay against.
        /// </summary>
        [ExcelFunction(Name = "DRG_UG", Description = "Liefert die untere Grenzverweildauer einer DRG", Category = "CodeText")]
        public static Object DRG_UG(
            [ExcelArgument(Name = "DRGKode", Description = "Ein DRG-Kode")] String DRGKode,
            [ExcelArgument(Name = "(Abteilungsart)", Description = "Typ der Fachabteilung (Haupt/Beleg etc)")] Int32 Abteilungsart = 0
            )
        {
            _drg_UGCommand.Parameters["@Code"].Value = DRGKode;
            _drg_UGCommand.Parameters["@Abteilungsart"].Value = Abteilungsart;
            Object returnValue = _drg_UGCommand.ExecuteScalar();
            return returnValue;
        }

        /// <summary>
        /// Returns the per-day deduction that DRG_BReff multiplies by the days up to and including
        /// the lower limit.
        /// </summary>
        [ExcelFunction(Name = "DRG_UGBR", Description = "Liefert die Bewertungsrelation der UGV einer DRG", Category = "CodeText")]
        public static Object DRG_UGBR(
            [ExcelArgument(Name = "DRGKode", Description = "Ein DRG-Kode")] String DRGKode,
            [ExcelArgument(Name = "(Abteilungsart)", Description = "Typ der Fachabteilung (Haupt/Beleg etc)")] Int32 Abteilungsart = 0
            )
        {
            _drg_UGBRCommand.Parameters["@Code"].Value = DRGKode;
            _drg_UGBRCommand.Parameters["@Abteilungsart"].Value = Abteilungsart;
            Object returnValue = _drg_UGBRCommand.ExecuteScalar();
            return returnValue;
        }

        /// <summary>
        /// Returns the per-day transfer deduction that DRG_BReff applies below the rounded mean
        /// stay.
        /// </summary>
        [ExcelFunction(Name = "DRG_VBR", Description = "Liefert den Verlegungsabschlag einer DRG", Category = "CodeText")]
        public static Object DRG_VBR(
            [ExcelArgument(Name = "DRGKode", Description = "Ein DRG-Kode")] String DRGKode,
            [ExcelArgument(Name = "(Abteilungsart)", Description = "Typ der Fachabteilung (Haupt/Beleg etc)")] Int32 Abteilungsart = 0
            )
        {
            _drg_VBRCommand.Parameters["@Code"].Value = DRGKode;
            _drg_VBRCommand.Parameters["@Abteilungsart"].Value = Abteilungsart;
            Object returnValue = _drg_VBRCommand.ExecuteScalar();
            return returnValue;
        }

        /// <summary>
        /// Returns the stored VFP column value unchanged, whatever its type in the table.
        /// </summary>
        [ExcelFunction(Name = "DRG_V", Description = "Prüft, ob die DRG eine Verlegungs-Fallpauschale ist", Category = "CodeText")]
        public static Object DRG_V(
            [ExcelArgument(Name = "DRGKode")] String DRGKode)
        {
            _drg_VCommand.Parameters["@Code"].Value = DRGKode;
            Object returnValue = _drg_VCommand.ExecuteScalar();
            return returnValue;
        }

        /// <summary>
        /// Returns the stored WAFP column value unchanged, as DRG_V does for VFP.
        /// </summary>
        [ExcelFunction(Name = "DRG_WA", Description = "Prüft, ob die DRG von der Wiederaufnahmeregel ausgenommen ist", Category = "CodeText")]
        public static Object DRG_WA(
            [ExcelArgument(Name = "DRGKode")] String DRGKode)
        {
            _drg_WACommand.Parameters["@Code"].Value = DRGKode;
            Object returnValue = _drg_WACommand.ExecuteScalar();
            return returnValue;
        }

        /// <summary>
        /// Derives the MDC key from the first character of the DRG code alone, without any database
        /// access, so any code with a known first character gets a key even if the DRG itself does
        /// not exist.
        /// </summary>
        [ExcelFunction(Name = "MDC", Description = "Liefert den MDC-Schlüssel einer DRG", Category = "CodeText")]
        public static Object MDC(
            [ExcelArgument(Name = "DRGKode")] String DRGKode
            )
        {
            String returnValue;
            // Upper-casing makes "b61a" and "B61A" map alike.
            Char MDCCode = Char.ToUpper(DRGKode[0]);
            switch (MDCCode)
            {
                // Fixed first characters with their own keys are matched first; only characters
                // not listed here reach the letter ranges in the default branch.
                case '9':
                    returnValue = "F";
                    break;
                case 'A':
                    returnValue = "P";
                    break;
                case '7':
                    returnValue = "25";
                    break;
                case '8':
                    returnValue = "24";
                    break;
                case 'S':
                    returnValue = "18A";
                    break;
                case 'T':
                    returnValue = "18B";
                    break;
                case 'U':
                    returnValue = "19";
                    break;
                case 'V':
                    returnValue = "20";
                    break;
                case 'W':
                    returnValue = "21A";
                    break;
                case 'X':
                    returnValue = "21B";
                    break;
                case 'Y':
                    returnValue = "22";
                    break;
                case 'Z':
                    returnValue = "23";
                    break;
                default:
                    // Letters map by their distance from a fixed base: 'B' - 'A' = 1 gives "01" and
                    // 'J' gives "09"; 'K' - 'K' = 0 gives "10" and 'R' gives "17". Any character
                    // outside the cases and ranges, such as the digits 0 to 6, gives #VALUE!.
                    if (MDCCode >= 'B' && MDCCode <= 'J') returnValue = "0" + (MDCCode - 'A').ToString();
                    else if (MDCCode >= 'K' && MDCCode <= 'R') returnValue = "1" + (MDCCode - 'K').ToString();
                    else return ExcelError.ExcelErrorValue;
                    break;
            }
            return returnValue;
        }

        /// <summary>
        /// Takes an MDC key such as the ones MDC returns and looks up its text, mapping a missing
        /// row to #VALUE!.
        /// </summary>
        [ExcelFunction(Name = "MDCText", Description = "Liefert die Bezeichnung einer MDC", Category = "CodeText")]
        public static Object MDCText([ExcelArgument(Name = "MDCKode")] String MDCKode)
        {
            _mdcTextCommand.Parameters["@Code"].Value = MDCKode;
            Object returnValue = _mdcTextCommand.ExecuteScalar();
            if (returnValue == null)
                return ExcelError.ExcelErrorValue;
            else
                return returnValue;
        }

        /// <summary>
        /// The ZE prefix and punctuation are removed first, so "ZE01.01", "ze0101" and "01.01" all
        /// search for "0101".
        /// </summary>
        [ExcelFunction(Name = "ZEText", Description = "Liefert die Bezeichnung eines Zusatzentgeltes", Category = "CodeText")]
        public static Object ZEText([ExcelArgument(Name = "ZEKode")] String ZEKode)
        {
            _zeTextCommand.Parameters["@Code"].Value = NormZE(ZEKode);
            Object returnValue = _zeTextCommand.ExecuteScalar();
            if (returnValue == null)
                return ExcelError.ExcelErrorValue;
            else
                return returnValue;
        }

        /// <summary>
        /// Uses the same normalisation as ZEText but returns the raw scalar, so a missing row is
        /// not turned into #VALUE!.
        /// </summary>
        [ExcelFunction(Name = "ZEWert", Description = "Liefert den Betrag eines Zusatzentgeltes", Category = "CodeText")]
        public static Object ZEWert([ExcelArgument(Name = "ZEKode")] String ZEKode)
        {
            _zeWertCommand.Parameters["@Code"].Value = NormZE(ZEKode);
            Object returnValue = _zeWertCommand.ExecuteScalar();
            return returnValue;
        }

        /// <summary>
        /// Looks up a discharge type after removing at most one leading zero, so the table must
        /// hold codes without that zero.
        /// </summary>
        [ExcelFunction(Name = "EArt", Description = "Liefert die Bezeichnung einer Entlassungsart", Category = "CodeText")]
        public static Object EArt([ExcelArgument(Name = "EKode", Description = "Entlassungsschlüssel nach §301")] String ECode)
        {
            // The pattern is anchored and matches a single character, so "019" becomes "19" but
            // "009" becomes "09".
            ECode = Regex.Replace(ECode, @"^[0]", "");
            _eartCommand.Parameters["@Code"].Value = ECode;
            Object returnValue = _eartCommand.ExecuteScalar();
            if (returnValue == null)
                return ExcelError.ExcelErrorValue;
            else
                return returnValue;
        }

        /// <summary>
        /// Normalises a department key before the lookup and maps a missing row to #VALUE!.
        /// </summary>
        [ExcelFunction(Name = "FAbt", Description = "Liefert die Bezeichnung einer Fachabteilung", Category = "CodeText")]
        public static Object FAbt([ExcelArgument(Name = "AbtKode", Description = "Fachabteilungsschlüssel nach §301")] String AbtCode)
        {
            // \D matches any non-digit, so spaces and punctuation at the start are removed too;
            // "HA0100" becomes "0100", and the next line turns that into "100".
            AbtCode = Regex.Replace(AbtCode, @"^\D*", ""); // alle Buchstaben am Anfang entfernen
            AbtCode = Regex.Replace(AbtCode, @"^[0]", ""); // führende "0" entfernen
            _fabtCommand.Parameters["@Code"].Value = AbtCode;
            Object returnValue = _fabtCommand.ExecuteScalar();
            if (returnValue == null)
                return ExcelError.ExcelErrorValue;
            else
                return returnValue;
        }

        /// <summary>
        /// PEPP codes go through unchanged, and a missing row is returned as ExecuteScalar gives
        /// it.
        /// </summary>
        [ExcelFunction(Name = "PEPPText", Description = "Liefert die Bezeichnung einer PEPP", Category = "CodeText")]
        public static Object PEPPText([ExcelArgument(Name = "PEPPKode")] String PEPPCode)
        {
            // This command names its parameter "@PEPP", not "@Code" as the others do, so the
            // indexer key must match.
            _peppTextCommand.Parameters["@PEPP"].Value = PEPPCode;
            Object returnValue = _peppTextCommand.ExecuteScalar();
            return returnValue;
        }

        /// <summary>
        /// Hidden from the function wizard; reports the add-in version, the database version and
        /// the full connection string.
        /// </summary>
        [ExcelFunction(Name = "CodeTextInfo", IsHidden = true, Category = "CodeText")]
        public static Object CodeTextInfo()
        {
            // DataBaseVersion and _connString are set only in OpenDB, so before it runs they are
            // still null and appear as empty text in the concatenation.
            return "CodeText-Version: " + CODETEXTVERSION + " ## Datenbankversion: " + DataBaseVersion + " ## " + _connString;
        }

        /// <summary>
        /// Returns the amount for a hybrid DRG code as stored, with no normalisation or error
        /// mapping.
        /// </summary>
        [ExcelFunction(Name = "HDRGWert", Description = "Liefert den Erlös einer Hybrid-DRG", Category = "CodeText")]
        public static Object HDRGWert([ExcelArgument(Name = "HDRGKode")] String HDRGKode)
        {
            _hdrgWertCommand.Parameters["@Code"].Value = HDRGKode;
            Object returnValue = _hdrgWertCommand.ExecuteScalar();
            return returnValue;
        }

        /// <summary>
        /// Looks up a service group text with the code as typed; a missing row is returned
        /// unmapped.
        /// </summary>
        [ExcelFunction(Name = "LGRPText", Description = "Liefert den Text eines Leistungsgruppenkodes", Category = "CodeText")]
        public static Object LGRPText([ExcelArgument(Name = "LGRPKode")] String LGRPKode)
        {
            _lgrpTextCommand.Parameters["@Code"].Value = LGRPKode;
            Object returnValue = _lgrpTextCommand.ExecuteScalar();
            return returnValue;
        }

        /// <summary>
        /// Same pattern as LGRPText against the LGruppenNRW table.
        /// </summary>
        [ExcelFunction(Name = "NRWGRPText", Description = "Liefert den Text eines NRW-Leistungsgruppenkodes", Category = "CodeText")]
        public static Object NRWGRPText([ExcelArgument(Name = "NRWGRPKode")] String NRWGRPKode)
        {
            _nrwgrpTextCommand.Parameters["@Code"].Value = NRWGRPKode;
            Object returnValue = _nrwgrpTextCommand.ExecuteScalar();
            return returnValue;
        }
    }
}
