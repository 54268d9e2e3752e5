/*
 * Tests spike sorting without the interface: a synthetic one-channel PLX recording with two
 * waveform shapes is written to a temporary folder, read back, clustered by PCA and sorted with a
 * polygon whose result is undone and redone. Other tests drive polygon geometry directly (inside
 * and edge tests, panning and rotating from a grab point, vertex hits) and the interval histogram
 * a raster fills. xUnit builds a new instance for each test, so each test gets its own folder,
 * which Dispose deletes with its contents.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ClassLibraryShared;
using Xunit;

namespace MiteVex.Tests
{
    public class SortingTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "mitevex-tests-" + Guid.NewGuid().ToString("N"));

        public SortingTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// A recording of one channel whose even spikes are a negative peak and odd spikes a
        /// wider positive one, each with a little noise.
        /// </summary>
        private string WriteTwoShapes()
        {
            string path = Path.Combine(folder, "two-shapes.plx");
            var plx = new DataFilesPlexon();
            plx.OpenForWriting(path, false, true, DataStructuresBase.FileFormats.PLX);
            plx.WriteHeader(new DataFilesPlexon.PlxFileHeader(30000, 1, 0, 0, 32, 8, 16, 5000, 5000, 1, 0, 1, "", DateTime.Now));
            plx.WriteSpikeChannelHeader(new DataFilesPlexon.PlxSpikeChanHeader("Spike1", 1, 1, -100, null, 0));
            plx.SignalHeadersFinished();
            var random = new Random(1);
            for (int n = 0; n < 60; n++)
            {
                double[] wave = new double[32];
                for (int i = 0; i < 32; i++)
                    wave[i] = (n % 2 == 0 ? -Math.Exp(-(i - 8) * (i - 8) / 4.0) : 0.6 * Math.Exp(-(i - 14) * (i - 14) / 20.0)) + 0.02 * random.NextDouble();
                // Timestamps run 1000, 1100, …, 6900, one spike every 100 ticks in order.
                plx.QueueSpikeVoltages(1, 1, 1000 + 100 * n, wave, 32, 0, 1000);
            }
            plx.FlushSpikeQueue();
            // Queued spikes are flushed before the header is rewritten.
            plx.ReWriteHeaderForCurrentlyOpenFile(true, null);
            return path;
        }

        [Fact]
        public void PcaSeparatesTwoShapesAndPolygonSortUndoesAndRedoes()
        {
            DataFilesPlexon reader = Dialogs.ReadPlx(WriteTwoShapes());
            DataStructuresBase.SelectDictionary(1);
            var group = new EphysDataArray.TrodeGroupID(0);
            // PCA1A and PCA2A become the two sort coordinates, Sort1 and Sort2, of each spike.
            reader.DataArray.RecalculateClusters(group, true, DataStructuresBase.SortType.PCA1A, DataStructuresBase.SortType.PCA2A, true);

            EphysDataArray.Spike[] spikes = reader.DataArray.SingleWireArray[0].Spikes;
            double[] negative = spikes.Where((s, n) => n % 2 == 0).Select(s => s.SpikeSortPoint.Sort1).ToArray();
            double[] positive = spikes.Where((s, n) => n % 2 == 1).Select(s => s.SpikeSortPoint.Sort1).ToArray();
            // A component's sign is arbitrary, so either group may lie on the low side; the test
            // only needs their Sort1 ranges not to overlap.
            Assert.True(negative.Max() < positive.Min() || positive.Max() < negative.Min());

            // A polygon around the negative spikes' dots sorts them into unit 1.
            double x0 = negative.Min() - 1, x1 = negative.Max() + 1;
            // The y range covers every spike's Sort2, so the rectangle selects by Sort1 alone.
            double y0 = spikes.Min(s => s.SpikeSortPoint.Sort2) - 1, y1 = spikes.Max(s => s.SpikeSortPoint.Sort2) + 1;
            SortInformationTrodalGroup sortInfo = reader.DataArray.TrodeArray[0].ChannelSortInfo;
            sortInfo.StartSortPolygon(x0, y0, false);
            sortInfo.AddVertexToSortPolygon(x1, y0);
            sortInfo.AddVertexToSortPolygon(x1, y1);
            sortInfo.AddVertexToSortPolygon(x0, y1);
            sortInfo.FinishSortPolygon();
            reader.ReclassifyAndUpdateHeaderCounts(group, 1, EventAggregator.UpdateType.Add, null, EventAggregator.WaveformIdentificationMethod.Region);

            short[] sorted = spikes.Select((s, n) => (short)(n % 2 == 0 ? 1 : 0)).ToArray();
            Assert.Equal(sorted, spikes.Select(s => s.SortUnitID));
            // Half of the 60 spikes, the 30 even ones, are counted for unit 1.
            Assert.Equal(30, reader.CurrentReadHeader.TSCounts[1, 1]);
            reader.Undo();
            Assert.All(spikes, s => Assert.Equal(0, s.SortUnitID));
            Assert.Equal(0, reader.DataArray.SingleWireArray[0].NumCountedSpikes[1]);
            reader.Redo();
            Assert.Equal(sorted, spikes.Select(s => s.SortUnitID));
            Assert.Equal(30, reader.DataArray.SingleWireArray[0].NumCountedSpikes[1]);
        }

        [Fact]
        public void SortPolygonHoldsPointsInsideAndOnItsEdgeButNotOutside()
        {
            var unit = new SortInformationChannel();
            unit.StartSortPolygon(0, 0, true);
            unit.MoveMostRecentlyAddedVertex(2e-5, 0);
            unit.AddVertexToSortPolygon(2e-5, 1e-5);
            unit.AddVertexToSortPolygon(0, 1e-5);
            // An unfinished polygon does not count as valid.
            Assert.Equal(0, unit.NumValidSortPolygons);
            unit.FinishSortPolygon();
            SortInformationGeneric.Polygon polygon = Assert.Single(unit.SortPolygonList);

            Assert.Equal(1, unit.NumValidSortPolygons);
            Assert.True(polygon.IsInsidePolygon(1e-5, 0.5e-5));
            // A point exactly on the right edge counts as inside; 2.1e-5 just beyond it does not.
            Assert.True(polygon.IsInsidePolygon(2e-5, 0.5e-5));
            Assert.False(polygon.IsInsidePolygon(2.1e-5, 0.5e-5));
            Assert.False(polygon.IsInsidePolygon(1e-5, -1e-6));
        }

        [Fact]
        public void PanAndRotateWorkFromWhereThePolygonWasGrabbed()
        {
            var unit = new SortInformationChannel();
            unit.StartSortPolygon(0, 0, false);
            unit.AddVertexToSortPolygon(2, 0);
            unit.AddVertexToSortPolygon(2, 2);
            unit.AddVertexToSortPolygon(0, 2);
            unit.FinishSortPolygon();
            SortInformationGeneric.Polygon polygon = unit.SortPolygonList[0];

            unit.SetPanningRotatingOrigin(0);
            unit.PanSortPolygon(1, 0);
            // Each pan is measured from where the polygon was grabbed, not added to the last one:
            // after (1,0) then (3,1), vertex 0 is at (3,1), not (4,1).
            unit.PanSortPolygon(3, 1);
            Assert.Equal(new[] { 3.0, 1.0 }, new[] { polygon.Vertices[0].X, polygon.Vertices[0].Y });

            unit.SetPanningRotatingOrigin(0);
            // The square is now (3,1)–(5,3) with centre (4,2); a quarter turn moves vertex 0 from
            // (3,1) to (5,1). The comparisons allow nine decimal places for rounding in the sine
            // and cosine.
            unit.RotatePolygon(Math.PI / 2);
            Assert.Equal(5.0, polygon.Vertices[0].X, 9);
            Assert.Equal(1.0, polygon.Vertices[0].Y, 9);
            Assert.True(polygon.IsNearVertex(5.1, 1, 0.2, out int vertex, out bool justOutside));
            Assert.Equal(0, vertex);
            // (5.3,0.8) is about 0.36 from vertex 0, beyond the 0.2 tolerance, yet still reported
            // as near, as justOutside with a negative vertex index.
            Assert.True(polygon.IsNearVertex(5.3, 0.8, 0.2, out vertex, out justOutside) && justOutside && vertex < 0);
        }

        [Fact]
        public void EighthSortPolygonsSpikesFillTheirIntervalHistogram()
        {
            var raster = new RasterData();
            raster.AddSpike(30000, 8, 30000);
            // The spikes are 150 samples apart at 30000 samples per second, a 5 ms interval, which
            // lands in bin 20.
            raster.AddSpike(30150, 8, 30000);
            ISIhistogram histogram = raster.isiHistogram[8];
            Assert.Equal(1, histogram.TotalElements);
            Assert.Equal(1, histogram[20]);
        }
    }
}
