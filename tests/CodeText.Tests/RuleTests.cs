/*
 * Checks the rules behind the add-in functions through the host's printed output: letter case and
 * leading zeros of codes, the MDC taken from the first character, the order of the limits in
 * DRG_BReff, and which unknown codes are errors. #VALUE! appears both where a function returns
 * ExcelErrorValue and where it throws, since the host prints the same text for both, while #NUM!
 * comes only from ExcelErrorNum.
 */
using Excel;
using Xunit;

namespace CodeText.Tests
{
    /// <summary>
    /// The rules and error paths that the features rest on.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void ZEPrefixIsRemovedInAnyCase()
        {
            Assert.Equal("Hämodialyse", AddIn.Load().Input("=ZEText(\"ze01.01\")"));
        }

        [Fact]
        public void EArtAndFAbtRemoveOnlyOneLeadingZero()
        {
            ExcelHost excel = AddIn.Load();
            // "002" loses one zero and reads as "02", a different entry from "012".
            Assert.Equal("Behandlung beendet, nachstationär", excel.Input("=EArt(\"002\")"));
            Assert.Equal("Kinderheilkunde", excel.Input("=FAbt(\"0010\")"));
        }

        [Fact]
        public void MDCFromFirstCharacter()
        {
            ExcelHost excel = AddIn.Load();
            // Position in the alphabet minus one: B gives 01, J 09, K 10, R 17, and S gives "18A";
            // a digit 9 gives "F" and 0 is an error.
            Assert.Equal("F", excel.Input("=MDC(\"901Z\")"));
            Assert.Equal("01", excel.Input("=MDC(\"b01a\")"));
            Assert.Equal("09", excel.Input("=MDC(\"J01A\")"));
            Assert.Equal("10", excel.Input("=MDC(\"K01A\")"));
            Assert.Equal("17", excel.Input("=MDC(\"R01A\")"));
            Assert.Equal("18A", excel.Input("=MDC(\"S01A\")"));
            Assert.Equal("#VALUE!", excel.Input("=MDC(\"001A\")"));
        }

        [Fact]
        public void DRG_BReffTransferBeforeUpperBeforeLowerLimit()
        {
            ExcelHost excel = AddIn.Load();
            // Abteilungsart 1: stay 4 lies below the mean 6, from the upper limit 3 on and below the lower limit 5.
            Assert.Equal("1.6", excel.Input("=DRG_BReff(\"G67A\";4;WAHR;1)"));
            // WAHR and FALSCH are read as true and false by the host, as are TRUE and FALSE.
            Assert.Equal("3", excel.Input("=DRG_BReff(\"G67A\";4;FALSCH;1)"));
            // Abteilungsart 0: mean 4.5 rounds to 5, limits 2 and 10.
            Assert.Equal("0.9", excel.Input("=DRG_BReff(\"G67A\";4;WAHR)"));
            Assert.Equal("1.15", excel.Input("=DRG_BReff(\"G67A\";12)"));
            Assert.Equal("0.6", excel.Input("=DRG_BReff(\"G67A\";1)"));
            // Without limits the plain BR stands.
            Assert.Equal("0.5", excel.Input("=DRG_BReff(\"B01Z\";1)"));
        }

        [Fact]
        public void DRG_BReffErrors()
        {
            ExcelHost excel = AddIn.Load();
            // Stay 0 is out of range (#NUM!), X99Z is unknown and department type 9 does not exist
            // (both #VALUE!).
            Assert.Equal("#NUM!", excel.Input("=DRG_BReff(\"G67A\";0)"));
            Assert.Equal("#VALUE!", excel.Input("=DRG_BReff(\"X99Z\";3)"));
            Assert.Equal("#VALUE!", excel.Input("=DRG_BReff(\"G67A\";3;FALSCH;9)"));
        }

        [Fact]
        public void UnknownCodeGivesVALUEWhereCheckedElseEmpty()
        {
            ExcelHost excel = AddIn.Load();
            foreach (string function in new[] { "DRGText", "ADRGText", "Partition", "MDCText", "ZEText", "EArt", "FAbt" })
                Assert.Equal("#VALUE!", excel.Input("=" + function + "(\"999\")"));
            // ICDText does not check the code, so an unknown one gives empty text instead of
            // #VALUE!.
            Assert.Equal("", excel.Input("=ICDText(\"Z999\")"));
        }

        [Fact]
        public void SelectionDefaultsToNewestAndClampsStoredValue()
        {
            ExcelHost excel = new ExcelHost(AddIn.DnaPath);
            // With nothing stored, the newest year, at position 5, is selected.
            AddIn.WithDBVersion(null, () => Assert.EndsWith("ausgewählt: 2026", excel.LoadRibbon()));
            AddIn.WithDBVersion(6, () =>
            {
                // A fresh host is needed, since LoadRibbon adds items without clearing them and a
                // second call would list every year twice; the stored 6 lies past the last
                // position 5 and is clamped to 5 and stored.
                Assert.EndsWith("ausgewählt: 2026", new ExcelHost(AddIn.DnaPath).LoadRibbon());
                Assert.Equal(5, AddIn.DBVersion);
            });
        }
    }
}
