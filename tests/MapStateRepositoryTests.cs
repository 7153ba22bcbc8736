using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace OneMapToRuleThemAll.Tests
{
    // The shared map's store: the wire and file formats and the rules the server keeps.
    public class MapStateRepositoryTests
    {
        private static SharedPin Pin(string name, float x, float z, string owner = "auto", string keyword = "", int count = 0)
        {
            return new SharedPin { Name = name, Pos = new Vector3(x, 5f, z), Type = Minimap.PinType.Icon3, Checked = true, OwnerId = owner, Keyword = keyword, Count = count };
        }

        private static void AssertSamePin(SharedPin expected, SharedPin actual)
        {
            Assert.Equal(expected.Name, actual.Name);
            Assert.Equal(expected.Pos.x, actual.Pos.x);
            Assert.Equal(expected.Pos.y, actual.Pos.y);
            Assert.Equal(expected.Pos.z, actual.Pos.z);
            Assert.Equal(expected.Type, actual.Type);
            Assert.Equal(expected.Checked, actual.Checked);
            Assert.Equal(expected.OwnerId, actual.OwnerId);
            Assert.Equal(expected.Keyword, actual.Keyword);
            Assert.Equal(expected.Count, actual.Count);
        }

        [Fact]
        public void PinRoundTripKeepsKeywordAndCount_AndAnOpenPackageTakesAnAppendedBool()
        {
            SharedPin pin = Pin("Cu 3", 10.5f, -20.25f, "auto", "CopperDeposit", 3);
            AssertSamePin(pin, MapStateRepository.UnpackPin(MapStateRepository.PackPin(pin)));

            ZPackage open = MapStateRepository.PackPin(pin, true);
            open.Write(false);
            open.SetPos(0);
            AssertSamePin(pin, MapStateRepository.UnpackPin(open));
            Assert.False(open.ReadBool());
        }

        [Fact]
        public void PinsChunkCarriesTotalStartAndItsSlice()
        {
            List<SharedPin> pins = Enumerable.Range(0, 5).Select(i => Pin("p" + i, i, i, "auto", "k" + i, i)).ToList();

            List<SharedPin> chunk = MapStateRepository.UnpackPinsChunk(MapStateRepository.PackPinsChunk(pins, 2, 2, 5), out int total, out int start);

            Assert.Equal(5, total);
            Assert.Equal(2, start);
            Assert.Equal(2, chunk.Count);
            AssertSamePin(pins[2], chunk[0]);
            AssertSamePin(pins[3], chunk[1]);
        }

        [Fact]
        public void FogChunkCarriesItsWindow_FromAnArrayABitArrayOrNothing()
        {
            bool[] cells = new bool[100];
            cells[40] = cells[41] = cells[99] = cells[10] = true;
            BitArray bits = new BitArray(cells);

            foreach (ZPackage pkg in new[] { MapStateRepository.PackBoolArray(cells, 7, 40, 60), MapStateRepository.PackBitArrayWindow(bits, 7, 40, 60) })
            {
                pkg.SetPos(0);
                Assert.Equal(7, pkg.ReadInt());
                Assert.Equal(cells.Skip(40).Take(60).ToArray(), MapStateRepository.UnpackBoolArray(pkg, 60));
            }

            ZPackage empty = MapStateRepository.PackBoolArray(null, 3, 0, 60);
            empty.SetPos(0);
            Assert.Equal(3, empty.ReadInt());
            Assert.All(MapStateRepository.UnpackBoolArray(empty, 60), Assert.False);
        }

        [Fact]
        public void EveryStoreChangeMarksTheMapDirty_AndMergedFogIsNeverCleared()
        {
            MapStateRepository.SetMapData(MapStateRepository.Default());
            SharedPin pin = Pin("Home", 1f, 2f, "42");
            // A removal, check or relabel arrives as an unpacked copy of the stored pin.
            SharedPin Copy() => MapStateRepository.UnpackPin(MapStateRepository.PackPin(pin));

            void Changes(System.Action change)
            {
                MapFilePersistence.MapDirty = false;
                change();
                Assert.True(MapFilePersistence.MapDirty);
            }

            Changes(() => MapStateRepository.AddPin(pin));
            Changes(() => MapStateRepository.SetPinState(Copy(), false));
            Assert.False(pin.Checked);
            Changes(() => MapStateRepository.SetPinLabel(pin, "Home 2", 2));
            Changes(() => MapStateRepository.RemovePin(Copy()));
            Assert.Empty(MapStateRepository.GetPins());

            Changes(() => MapStateRepository.SetExplored(5, 1));
            Assert.True(MapStateRepository.Explored[2048 + 5]);
            // Cells 2048+2..2048+5: one newly explored, the explored (5, 1) sent as unexplored.
            Changes(() => MapStateRepository.MergeExplorationArray(new[] { false, true, false, false }, 2048 + 2, 4));
            Assert.True(MapStateRepository.Explored[2048 + 3]);
            Assert.True(MapStateRepository.Explored[2048 + 5]);
            Assert.Equal(2, MapStateRepository.Explored.Count(c => c));
        }

        [Fact]
        public void DuplicateDiscoveryPinsGo_TheEarliestOfEachLabelStays()
        {
            MapStateRepository.SetMapData(MapStateRepository.Default());
            ServerGlobalConfig.ActivePinDensity = PinDensity.MostPins;   // duplicates within 8 m
            SharedPin first = Pin("Cu 3", 0f, 0f);
            SharedPin near = Pin("cu 5", 6f, 0f);        // same abbreviation, within 8 m: duplicate
            SharedPin far = Pin("Cu 1", 30f, 0f);        // too far
            SharedPin other = Pin("Sn 2", 1f, 0f);       // another abbreviation
            SharedPin player = Pin("Cu", 2f, 0f, "42");  // player pins are never duplicates
            foreach (SharedPin p in new[] { first, near, far, other, player }) MapStateRepository.AddPin(p);
            MapFilePersistence.MapDirty = false;

            List<SharedPin> removed = MapStateRepository.RemoveDuplicateDiscoveryPinsList();

            Assert.Equal(new[] { near }, removed);
            Assert.Equal(new[] { first, far, other, player }, MapStateRepository.GetPins());
            Assert.True(MapFilePersistence.MapDirty);
            Assert.Equal(0, MapStateRepository.RemoveDuplicateDiscoveryPins());
        }

        [Fact]
        public void MapFileReadsBackCellsAndPins()
        {
            MapStateRepository.SetMapData(MapStateRepository.Default());
            SharedPin auto = Pin("Cu 3", 10f, 20f, "auto", "CopperDeposit", 3);
            SharedPin player = Pin("Home", -5f, 7f, "42");
            MapStateRepository.AddPin(auto);
            MapStateRepository.AddPin(player);
            MapStateRepository.SetExplored(0, 0);
            MapStateRepository.SetExplored(2047, 2047);
            byte[] file = MapStateRepository.GetMapData().GetArray();

            MapStateRepository.SetMapData(MapStateRepository.Default());
            MapStateRepository.SetMapData(new ZPackage(file));

            Assert.Equal(2048 * 2048, MapStateRepository.Explored.Length);
            Assert.True(MapStateRepository.Explored[0]);
            Assert.True(MapStateRepository.Explored[2048 * 2048 - 1]);
            Assert.Equal(2, MapStateRepository.Explored.Count(c => c));
            Assert.Equal(2, MapStateRepository.GetPins().Count);
            AssertSamePin(auto, MapStateRepository.GetPins()[0]);
            AssertSamePin(player, MapStateRepository.GetPins()[1]);
        }

        [Fact]
        public void Version1MapFileLoads_ItsPinsWithoutKeywordOrCount()
        {
            // The layout MapFilePersistence's migration writes.
            ZPackage v1 = new ZPackage();
            v1.Write(1);
            v1.Write(2);
            foreach (bool cell in new[] { false, true, false, true }) v1.Write(cell);
            v1.Write(1);
            v1.Write("Cu 3");
            v1.Write(new Vector3(1f, 2f, 3f));
            v1.Write((int)Minimap.PinType.Icon3);
            v1.Write(true);
            v1.Write("42");

            MapStateRepository.SetMapData(new ZPackage(v1.GetArray()));

            Assert.Equal(new[] { false, true, false, true }, MapStateRepository.Explored);
            SharedPin pin = Assert.Single(MapStateRepository.GetPins());
            AssertSamePin(new SharedPin { Name = "Cu 3", Pos = new Vector3(1f, 2f, 3f), Type = Minimap.PinType.Icon3, Checked = true, OwnerId = "42", Keyword = "", Count = 0 }, pin);
        }
    }
}
