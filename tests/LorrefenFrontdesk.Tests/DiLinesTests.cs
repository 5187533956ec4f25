using System.Collections.Generic;
using Lorrefen.TravMis.Mis;
using Xunit;

namespace Lorrefen.Tests
{
    public class DiLinesTests
    {
        [Fact]
        public void ParseReadsEveryDisplayForm()
        {
            var lines = DiLines.Parse(new List<string> { "   1. DI.FT-ALPHA", "DOCI- 2 FT-BETA", "3 FREE TEXT-GAMMA ", "DOCI-FT-DELTA", "** DI DISPLAY **", null });
            Assert.Equal(new[] { 1, 2, 3, 1 }, lines.ConvertAll(l => l.Line));
            Assert.Equal(new[] { "DI.FT-ALPHA", "DI.FT-BETA", "DI.FT-GAMMA", "DI.FT-DELTA" }, lines.ConvertAll(l => l.Text));
        }
    }
}
