/*
 * Checks that raw load and gap readings pass through the tester's cubic factors, that the
 * crosshead position is added to the gap, and that the Units setting converts both labels.
 */
using AlviVik.Helpers;
using Xunit;

namespace AlviVik.Tests
{
    public class ReadingRulesTests : JobTest
    {
        [Fact]
        public void LoadAndGapPolynomialsAddCrossheadAndConvertToKipAndInch()
        {
            // Two inches of crosshead, which the gap below adds as 50.8 mm.
            Settings.CrossheadPosition = 2;
            Connect(f =>
            {
                (f["L0"], f["L1"], f["L2"], f["L3"]) = (1, 2, 3, 0.5);
                (f["D0"], f["D1"], f["D2"], f["D3"]) = (0.5, 4, 0.2, 0.1);
            });
            Read(load: 32768, gap: 32768); // 2.5 V each
            Assert.Equal("32.56", Text("loadLbl")); // 1 + 2*2.5 + 3*2.5^2 + 0.5*2.5^3 = 32.5625 kN
            Assert.Equal("64.11", Text("gapLbl"));  // 0.5 + 4*2.5 + 0.2*2.5^2 + 0.1*2.5^3 + 25.4*2 = 64.1125 mm

            Settings.Units = true;
            Phone.Wait(0.5);
            Assert.Equal("7.32", Text("loadLbl"));  // / 4.4482
            Assert.Equal("2.524", Text("gapLbl"));  // / 25.4
        }
    }
}
