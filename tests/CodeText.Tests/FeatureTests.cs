/*
 * Each test builds an ExcelHost from the add-in's .dna file, either itself or through AddIn.Load,
 * and types formula lines into it as a user would, comparing the text the host prints back.
 * Numbers come back in invariant format such as "0.9", a null result as empty text, and errors as
 * #VALUE!, #NUM! or #NAME?. Tests of the year drop-down build the host themselves, so that
 * LoadRibbon runs inside AddIn.WithDBVersion; there the version given is matched against the
 * zero-based position of the selected year. Each host is built before any drop-down or formula
 * input is given.
 */
using Excel;
using Xunit;

namespace CodeText.Tests
{
    /// <summary>
    /// One test for each feature of the add-in, through the Excel stand-in.
    /// </summary>
    public class FeatureTests
    {
        [Fact]
        public void AutoOpenShowsDescriptionsAndAutoCloseHidesThem()
        {
            ExcelHost excel = new ExcelHost(AddIn.DnaPath);
            // The formula has no closing parenthesis, so the host answers with the descriptions,
            // and only while IntelliSenseServer.IsInstalled is true after AutoOpen.
            Assert.Contains("(Verlegung): Wahr/Falsch", excel.Input("=DRG_BReff("));
            excel.Close();
            // After AutoClose the same open formula gives empty text, which shows that
            // IntelliSense is no longer installed.
            Assert.Equal("", excel.Input("=DRG_BReff("));
        }

        [Fact]
        public void DropDownListsTheYears()
        {
            ExcelHost excel = new ExcelHost(AddIn.DnaPath);
            AddIn.WithDBVersion(5, () =>
                Assert.StartsWith("Jahrgang: 1:2021 2:2022 3:2023 4:2024 5:2025 6:2026 |", excel.LoadRibbon()));
        }

        [Fact]
        public void StoredYearIsSelectedAndOpenedAtLoad()
        {
            ExcelHost excel = new ExcelHost(AddIn.DnaPath);
            // A stored 2 is a position, not an ID: positions 0, 1 and 2 hold 2021, 2022 and 2023,
            // so 2023 is selected.
            AddIn.WithDBVersion(2, () => Assert.EndsWith("ausgewählt: 2023", excel.LoadRibbon()));
            // Outside WithDBVersion the database opened at ribbon load is still in use.
            Assert.Contains("Codes2023.sqlite", excel.Input("=CodeTextInfo()"));
        }

        [Fact]
        public void ChosenYearIsStoredAndOpened()
        {
            ExcelHost excel = new ExcelHost(AddIn.DnaPath);
            AddIn.WithDBVersion(5, () =>
            {
                excel.LoadRibbon();
                // The label "2023" is found at position 2, so onAction gets the ID "3" and the
                // position 2; the stored version becomes the position 2, not the ID 3.
                Assert.EndsWith("ausgewählt: 2023", excel.Input("2023"));
                Assert.Equal(2, AddIn.DBVersion);
            });
            // The choice stays in effect after WithDBVersion returns, so later formulas read the
            // 2023 file.
            Assert.Contains("Codes2023.sqlite", excel.Input("=CodeTextInfo()"));
        }

        [Fact]
        public void DatabaseIsOpenedReadOnlyFromTheAddInFolder()
        {
            // The host from AddIn.Load works on the 2026 file, and the info text ends with its
            // connection string opened read-only.
            Assert.EndsWith(" ## Data Source=" + AddIn.Database("2026") + ";Read Only=True;", AddIn.Load().Input("=CodeTextInfo()"));
        }

        [Fact]
        public void ICDTexts()
        {
            ExcelHost excel = AddIn.Load();
            // The lower-case code "k35.8" finds the same entry, so case does not matter for the
            // lookup.
            Assert.Equal("Sonstige und nicht näher bezeichnete akute Appendizitis", excel.Input("=ICDText(\"k35.8\")"));
            Assert.Equal("Akute Appendizitis, vierstellig", excel.Input("=ICD4Text(\"K35.8\")"));
            Assert.Equal("Akute Appendizitis", excel.Input("=ICD3Text(\"k35\")"));
        }

        [Fact]
        public void OPSTexts()
        {
            ExcelHost excel = AddIn.Load();
            Assert.Equal("Appendektomie, laparoskopisch, Stapler", excel.Input("=OPSText(\"5-470.11\")"));
            Assert.Equal("Appendektomie, laparoskopisch", excel.Input("=OPS5Text(\"5-470.1\")"));
            Assert.Equal("Appendektomie", excel.Input("=OPS4Text(\"5-470\")"));
        }

        [Fact]
        public void DRGCatalogueData()
        {
            ExcelHost excel = AddIn.Load();
            Assert.Equal("Ösophagitis, Gastroenteritis", excel.Input("=DRGText(\"G67A\")"));
            Assert.Equal("Ösophagitis, Gastroenteritis und verschiedene Erkrankungen", excel.Input("=ADRGText(\"G67\")"));
            Assert.Equal("M", excel.Input("=Partition(\"G67A\")"));
            Assert.Equal("x", excel.Input("=DRG_V(\"G67A\")"));
            // An empty result stands for a null or DBNull value, which the host shows as an empty
            // cell.
            Assert.Equal("", excel.Input("=DRG_WA(\"G67A\")"));
            Assert.Equal("0.9", excel.Input("=PFL_BR(\"G67A\")"));
        }

        [Fact]
        public void DRGFiguresByDepartmentType()
        {
            ExcelHost excel = AddIn.Load();
            Assert.Equal("1", excel.Input("=DRG_BR(\"G67A\")"));
            // Without the second argument the function gets Type.Missing and answers 1; department
            // type 1 gives 2 instead.
            Assert.Equal("2", excel.Input("=DRG_BR(\"G67A\";1)"));
            Assert.Equal("4.5", excel.Input("=DRG_VWD(\"G67A\")"));
            Assert.Equal("10", excel.Input("=DRG_OG(\"G67A\")"));
            Assert.Equal("0.05", excel.Input("=DRG_OGBR(\"G67A\")"));
            Assert.Equal("2", excel.Input("=DRG_UG(\"G67A\")"));
            Assert.Equal("0.2", excel.Input("=DRG_UGBR(\"G67A\")"));
            // Department type 0 given explicitly, as the default is 0 when the argument is left
            // out.
            Assert.Equal("0.1", excel.Input("=DRG_VBR(\"G67A\";0)"));
        }

        [Fact]
        public void EffectiveCostWeight()
        {
            // Stay 5 equals the mean 4.5 rounded to 5 and lies between the limits 2 and 10, so the
            // plain cost weight 1 stands.
            Assert.Equal("1", AddIn.Load().Input("=DRG_BReff(\"G67A\";5)"));
        }

        [Fact]
        public void MDCAndItsText()
        {
            ExcelHost excel = AddIn.Load();
            // The MDC is text, so its leading zero is kept as "06".
            Assert.Equal("06", excel.Input("=MDC(\"G67A\")"));
            Assert.Equal("Krankheiten und Störungen der Verdauungsorgane", excel.Input("=MDCText(\"06\")"));
        }

        [Fact]
        public void AdditionalFees()
        {
            ExcelHost excel = AddIn.Load();
            Assert.Equal("Hämodialyse", excel.Input("=ZEText(\"ZE01.01\")"));
            Assert.Equal("150.5", excel.Input("=ZEWert(\"ZE01.01\")"));
        }

        [Fact]
        public void HybridDRGAmount()
        {
            // A whole number prints without decimals in the invariant format.
            Assert.Equal("2500", AddIn.Load().Input("=HDRGWert(\"HD01A\")"));
        }

        [Fact]
        public void ServiceGroups()
        {
            ExcelHost excel = AddIn.Load();
            Assert.Equal("Allgemeine Innere Medizin", excel.Input("=LGRPText(\"LG01\")"));
            Assert.Equal("Allgemeine Innere Medizin NRW", excel.Input("=NRWGRPText(\"1.1\")"));
        }

        [Fact]
        public void DischargeTypeAndDepartment()
        {
            ExcelHost excel = AddIn.Load();
            Assert.Equal("Behandlung regulär beendet", excel.Input("=EArt(\"012\")"));
            Assert.Equal("Innere Medizin", excel.Input("=FAbt(\"HA0100\")"));
        }

        [Fact]
        public void PEPPText()
        {
            Assert.Equal("Intelligenzstörung", AddIn.Load().Input("=PEPPText(\"PA01A\")"));
        }

        [Fact]
        public void VersionInfo()
        {
            // StartsWith, because the info text goes on with the connection string.
            Assert.StartsWith("CodeText-Version: 2026.2 ## Datenbankversion: 2026.01 ## ", AddIn.Load().Input("=CodeTextInfo()"));
        }
    }
}
