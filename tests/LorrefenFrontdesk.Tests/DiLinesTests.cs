using System.Collections.Generic;
using Lorrefen.TravMis.Mis;
using Xunit;

namespace Lorrefen.Tests
{
    public class DiLinesTests
    {
        private static List<DiLine> Lines(params string[] texts)
        {
            var display = new List<string>();
            for (int i = 0; i < texts.Length; i++) display.Add((i + 1) + ". DI.FT-" + texts[i]);
            return DiLines.Parse(display);
        }

        [Fact]
        public void ParseReadsEveryDisplayForm()
        {
            var lines = DiLines.Parse(new List<string> { "   1. DI.FT-ALPHA", "DOCI- 2 FT-BETA", "3 FREE TEXT-GAMMA ", "DOCI-FT-DELTA", "** DI DISPLAY **", null });
            Assert.Equal(new[] { 1, 2, 3, 1 }, lines.ConvertAll(l => l.Line));
            Assert.Equal(new[] { "DI.FT-ALPHA", "DI.FT-BETA", "DI.FT-GAMMA", "DI.FT-DELTA" }, lines.ConvertAll(l => l.Text));
            Assert.Empty(DiLines.Parse(null));
        }

        [Fact]
        public void RemovalsRunHighestFirstAndOnlyDiEntriesAreSafe()
        {
            Assert.Equal(new[] { "DI.3@", "DI.2@", "DI.1@" }, DiLines.RemoveEntries(new[] { 1, 3, 2, 3 }));

            Assert.True(DiLines.AllSafe(new[] { "DI.FT-A+DI.FT-B", "di.ft-c" }));
            Assert.True(DiLines.AllSafe(new string[0]));
            Assert.False(DiLines.AllSafe(null));
            Assert.False(DiLines.AllSafe(new[] { "DI.FT-A", "" }));
            Assert.False(DiLines.AllSafe(new[] { "DI.FT-A+XI" }));
        }

        [Fact]
        public void VerifierJudgesTheRecordAsItReadsAfterwards()
        {
            var before = Lines("A", "B", "A");
            Assert.True(WriteVerifier.AllPresent(before, new[] { 1, 3 }));
            Assert.False(WriteVerifier.AllPresent(before, new[] { 4 }));

            // Removing line 1 leaves B and one A: the multiset must match, not just the set.
            Assert.True(WriteVerifier.RemovedCleanly(before, new[] { 1 }, Lines("B", "A")));
            Assert.False(WriteVerifier.RemovedCleanly(before, new[] { 1 }, Lines("B")));
            Assert.False(WriteVerifier.RemovedCleanly(before, new[] { 1 }, Lines("A", "A")));

            // A chunk writing A twice needs two more A lines than before.
            Assert.True(WriteVerifier.ChunkWritten(before, Lines("A", "B", "A", "A", "A"), "DI.FT-A+DI.FT-A"));
            Assert.False(WriteVerifier.ChunkWritten(before, Lines("A", "B", "A", "A"), "DI.FT-A+DI.FT-A"));
            Assert.False(WriteVerifier.ChunkWritten(before, before, ""));
        }
    }
}
