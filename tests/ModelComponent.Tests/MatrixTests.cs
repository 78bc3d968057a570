/*
 * Checks that a skim matrix read from CSV can be indexed by origin zone, with and without a named
 * core. A four-row skim is written to a random temporary folder and loaded through
 * MatrixDataReferenceFactory. The test then reads origin 2's rows three ways and checks the
 * time-span flag.
 */
using System.Collections.Generic;
using System.IO;
using ModelFramework;
using Xunit;

namespace ModelComponent.Tests
{
    public class MatrixTests
    {
        [Fact]
        public void ReadsARowByOriginAndCore()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, "skim.csv");
            // Row "2,1,3,30" puts origin 2 to destination 1 at daptime 3 and dapdist 30, so origin
            // 2's daptime row is {3, 4} and its dapdist row is {30, 40}.
            File.WriteAllLines(file, new[] { "origin,destination,daptime,dapdist", "1,1,1,10", "1,2,2,20", "2,1,3,30", "2,2,4,40" });
            var configuration = new Dictionary<string, object> { ["name"] = "AmHighway", ["file"] = file, ["defaultCore"] = "dapdist", ["startTime"] = 7L, ["endTime"] = 8.5 };

            var matrix = new MatrixDataReferenceFactory(null).CreateMatrixDataReference(configuration);
            matrix.CurrentZone = 2;

            Assert.Equal(new[] { 3.0, 4.0 }, matrix["daptime", 2]);
            // With no core named, the indexer uses defaultCore, so it returns the dapdist row for
            // origin 2.
            Assert.Equal(new[] { 30.0, 40.0 }, matrix[2]);
            // CurrentRows follows CurrentZone = 2, so daptime index 1 (destination 2) is 4.
            Assert.Equal(4.0, matrix.CurrentRows["daptime"][1]);
            Assert.True(matrix.IsHighwayTimeSpanMatrix);
            Directory.Delete(folder, true);
        }
    }
}
