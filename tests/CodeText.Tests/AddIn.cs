using System;
using System.Data.SQLite;
using System.IO;
using Excel;
using Microsoft.Win32;
using Xunit;

// The add-in keeps one static connection, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CodeText.Tests
{
    /// <summary>
    /// The add-in as the Excel stand-in loads it, from a copy of the built .dna file and library in a
    /// temporary folder, with a database for each year made from the schema file.
    /// </summary>
    static class AddIn
    {
        const string Rows = @"
INSERT INTO ICD10 VALUES ('K358', 'Sonstige und nicht näher bezeichnete akute Appendizitis');
INSERT INTO ICD_4st VALUES ('K358', 'Akute Appendizitis, vierstellig');
INSERT INTO ICD_3st VALUES ('K35', 'Akute Appendizitis');
INSERT INTO OPS VALUES ('547011', 'Appendektomie, laparoskopisch, Stapler');
INSERT INTO OPS_5st VALUES ('54701', 'Appendektomie, laparoskopisch');
INSERT INTO OPS_4st VALUES ('5470', 'Appendektomie');
INSERT INTO GDRGText VALUES ('G67A', 'Ösophagitis, Gastroenteritis', 'M', 'x', NULL, 0.9);
INSERT INTO ADRG VALUES ('G67', 'Ösophagitis, Gastroenteritis und verschiedene Erkrankungen');
INSERT INTO GDRGData VALUES ('G67A', 0, 1.0, 4.5, 2, 0.2, 10, 0.05, 0.1);
INSERT INTO GDRGData VALUES ('G67A', 1, 2.0, 6, 5, 0.1, 3, 0.5, 0.2);
INSERT INTO GDRGData VALUES ('B01Z', 0, 0.5, 3, NULL, NULL, NULL, NULL, NULL);
INSERT INTO MDC VALUES ('06', 'Krankheiten und Störungen der Verdauungsorgane');
INSERT INTO ZE VALUES ('0101', 'Hämodialyse', 150.5);
INSERT INTO HDRG VALUES ('HD01A', 2500);
INSERT INTO Leistungsgruppen VALUES ('LG01', 'Allgemeine Innere Medizin');
INSERT INTO LGruppenNRW VALUES ('1.1', 'Allgemeine Innere Medizin NRW');
INSERT INTO Entlassart VALUES ('12', 'Behandlung regulär beendet'), ('02', 'Behandlung beendet, nachstationär');
INSERT INTO Fachabteilungen VALUES ('100', 'Innere Medizin'), ('010', 'Kinderheilkunde');
INSERT INTO PEPP VALUES ('PA01A', 'Intelligenzstörung');";

        public static readonly string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "AddIn");
        public static string DnaPath => Path.Combine(Folder, "CodeText-AddIn.dna");

        /// <summary>The database file as the add-in names it: folder, backslashes and all.</summary>
        public static string Database(string year) => Folder + @"\DB\Codes" + year + ".sqlite";

        static AddIn()
        {
            Directory.CreateDirectory(Folder);
            AppDomain.CurrentDomain.DomainUnload += (sender, e) => Directory.Delete(Path.GetDirectoryName(Folder), true);
            foreach (string file in new[] { "CodeText-AddIn.dna", "CodeText.dll" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(Folder, file));
            string schema = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DB", "schema.sql"));
            foreach (string year in new[] { "2021", "2022", "2023", "2024", "2025", "2026" })
            {
                using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + Database(year)))
                {
                    connection.Open();
                    new SQLiteCommand(schema + Rows, connection).ExecuteNonQuery();
                }
            }
        }

        /// <summary>Loads the add-in and its ribbon with the newest year selected.</summary>
        public static ExcelHost Load()
        {
            ExcelHost excel = new ExcelHost(DnaPath);
            WithDBVersion(5, () => excel.LoadRibbon());
            return excel;
        }

        /// <summary>
        /// Runs test with HKCU\Software\CodeText\DBVersion set to value (null: none), then puts back
        /// what it found.
        /// </summary>
        public static void WithDBVersion(object value, Action test)
        {
            bool existed = Registry.CurrentUser.OpenSubKey(@"Software\CodeText") != null;
            RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\CodeText");
            object found = key.GetValue("DBVersion");
            try
            {
                if (value == null) key.DeleteValue("DBVersion", false);
                else key.SetValue("DBVersion", value);
                test();
            }
            finally
            {
                // Under Mono, closing a key ends every open handle to it, and the add-in closes its own.
                key = Registry.CurrentUser.CreateSubKey(@"Software\CodeText");
                if (!existed) Registry.CurrentUser.DeleteSubKeyTree(@"Software\CodeText");
                else if (found == null) key.DeleteValue("DBVersion", false);
                else key.SetValue("DBVersion", found);
            }
        }

        public static object DBVersion => Registry.CurrentUser.OpenSubKey(@"Software\CodeText").GetValue("DBVersion");
    }
}
