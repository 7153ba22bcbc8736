using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace OneMapToRuleThemAll
{
    /// <summary>
    /// The shared map's store. The server keeps the pin store (<see cref="GetPins"/>) and the
    /// explored cells (<see cref="Explored"/>) and saves them through MapFilePersistence; every
    /// peer keeps its copy of the pins in <see cref="ClientPins"/>. Also packs pins and fog for
    /// the wire and the map file.
    /// </summary>
    public static class MapStateRepository
    {
        // The explored grid is MapSize x MapSize cells, row-major (index = y * MapSize + x).
        private const int MapSize = 2048;

        // Map file versions: 1 is the layout MapFilePersistence's migration writes (name, position,
        // type, checked, owner per pin); 2 adds keyword and count after the owner.
        private const int FileVersionKeywords = 2;
        private const int FileVersion = 2;

        // Cells per int when fog travels as bits.
        private const int BitsPerWord = 32;

        private static readonly List<SharedPin> _pins = new List<SharedPin>();
        private static List<SharedPin> _clientPins = new List<SharedPin>();

        /// <summary>
        /// This peer's copy of the shared pins. Never null: assigning null leaves an empty list.
        /// </summary>
        public static List<SharedPin> ClientPins
        {
            get { return _clientPins; }
            set { _clientPins = value ?? new List<SharedPin>(); }
        }

        public static bool InitialPinsReceived { get; set; }

        /// <summary>
        /// Server: explored cells of the shared map, null until a map is loaded.
        /// </summary>
        public static bool[] Explored { get; set; }

        // ------------------------------------------------------------------
        // Pin store (server)
        // ------------------------------------------------------------------

        /// <summary>
        /// The server's pin store itself, not a copy.
        /// </summary>
        public static List<SharedPin> GetPins()
        {
            return _pins;
        }

        public static void AddPin(SharedPin pin)
        {
            _pins.Add(pin);
            MapFilePersistence.MapDirty = true;
        }

        /// <summary>
        /// Removes every stored pin equal to <paramref name="pin"/> (by value: callers pass an
        /// unpacked copy).
        /// </summary>
        public static void RemovePin(SharedPin pin)
        {
            if (_pins.RemoveAll(p => ArePinsEqual(p, pin)) > 0)
                MapFilePersistence.MapDirty = true;
        }

        public static void SetPinState(SharedPin pin, bool state)
        {
            foreach (SharedPin stored in _pins)
            {
                if (!ArePinsEqual(stored, pin)) continue;
                stored.Checked = state;
                MapFilePersistence.MapDirty = true;
            }
        }

        /// <summary>
        /// Relabels a stored pin (the store's own object) with a new label and count.
        /// </summary>
        public static void SetPinLabel(SharedPin pin, string label, int count)
        {
            pin.Name = label;
            pin.Count = count;
            MapFilePersistence.MapDirty = true;
        }

        /// <summary>
        /// Pins are the same pin when name, type and position (ignoring height) match. Checked,
        /// count, owner and keyword are left out: they change, or a copy may lack them.
        /// </summary>
        public static bool ArePinsEqual(SharedPin a, SharedPin b)
        {
            return a.Name == b.Name && a.Type == b.Type && SamePlace(a.Pos, b.Pos);
        }

        // A radar pin is the client's own and never the minimap copy of a shared pin.
        public static bool ArePinsEqual(SharedPin a, Minimap.PinData b)
        {
            return a.Name == b.m_name && a.Type == b.m_type && SamePlace(a.Pos, b.m_pos) && !RadarClusterManager.IsRadarPin(b);
        }

        // Within 0.1 units on the ground plane.
        private static bool SamePlace(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return dx * dx + dz * dz < 0.01f;
        }

        // ------------------------------------------------------------------
        // Pin packing (wire and file)
        // ------------------------------------------------------------------

        /// <summary>
        /// Packs one pin. With <paramref name="leaveOpen"/> the position stays at the end so the
        /// caller can append to the package; otherwise it is rewound for reading.
        /// </summary>
        public static ZPackage PackPin(SharedPin pin, bool leaveOpen = false)
        {
            ZPackage pkg = new ZPackage();
            WritePin(pkg, pin);
            if (!leaveOpen) pkg.SetPos(0);
            return pkg;
        }

        /// <summary>
        /// Reads one pin at the current position and leaves the position just after it.
        /// </summary>
        public static SharedPin UnpackPin(ZPackage pkg)
        {
            return ReadPin(pkg, true);
        }

        /// <summary>
        /// Layout: int count, then that many pins.
        /// </summary>
        public static List<SharedPin> UnpackPins(ZPackage pkg)
        {
            int count = pkg.ReadInt();
            List<SharedPin> pins = new List<SharedPin>(count);
            for (int i = 0; i < count; i++) pins.Add(ReadPin(pkg, true));
            return pins;
        }

        /// <summary>
        /// One chunk of the initial pin sync. Layout: int total pin count, int global index of the
        /// first pin, int pins in this chunk, then the pins.
        /// </summary>
        public static ZPackage PackPinsChunk(List<SharedPin> pins, int offset, int count, int totalCount)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(totalCount);
            pkg.Write(offset);
            pkg.Write(count);
            for (int i = offset; i < offset + count; i++) WritePin(pkg, pins[i]);
            pkg.SetPos(0);
            return pkg;
        }

        public static List<SharedPin> UnpackPinsChunk(ZPackage pkg, out int totalCount, out int globalIndexStart)
        {
            totalCount = pkg.ReadInt();
            globalIndexStart = pkg.ReadInt();
            int count = pkg.ReadInt();
            List<SharedPin> pins = new List<SharedPin>(count);
            for (int i = 0; i < count; i++) pins.Add(ReadPin(pkg, true));
            return pins;
        }

        // Name, position, type, checked, owner, keyword, count.
        private static void WritePin(ZPackage pkg, SharedPin pin)
        {
            pkg.Write(pin.Name ?? "");
            pkg.Write(pin.Pos);
            pkg.Write((int)pin.Type);
            pkg.Write(pin.Checked);
            pkg.Write(pin.OwnerId ?? "");
            pkg.Write(pin.Keyword ?? "");
            pkg.Write(pin.Count);
        }

        // A version 1 map file stops after the owner.
        private static SharedPin ReadPin(ZPackage pkg, bool withKeyword)
        {
            SharedPin pin = new SharedPin
            {
                Name = pkg.ReadString(),
                Pos = pkg.ReadVector3(),
                Type = (Minimap.PinType)pkg.ReadInt(),
                Checked = pkg.ReadBool(),
                OwnerId = pkg.ReadString()
            };
            if (withKeyword)
            {
                pin.Keyword = pkg.ReadString();
                pin.Count = pkg.ReadInt();
            }
            return pin;
        }

        // ------------------------------------------------------------------
        // Duplicate discovery pins and reports (server store)
        // ------------------------------------------------------------------

        /// <summary>
        /// Removes duplicate discovery pins from the store and returns how many went.
        /// </summary>
        public static int RemoveDuplicateDiscoveryPins()
        {
            return RemoveDuplicateDiscoveryPinsList().Count;
        }

        /// <summary>
        /// Removes duplicate discovery pins from the store and returns them. A discovery pin is a
        /// duplicate when an earlier one with the same base label (the part before the first
        /// space) lies within AutoPinConfig.ActiveQuantitySearchRadius: the rule the server
        /// applies to a new discovery pin. The earliest pin of each group is kept.
        /// </summary>
        public static List<SharedPin> RemoveDuplicateDiscoveryPinsList()
        {
            List<SharedPin> duplicates = FindDuplicateDiscoveryPins();
            if (duplicates.Count == 0) return duplicates;
            HashSet<SharedPin> drop = new HashSet<SharedPin>(duplicates);
            _pins.RemoveAll(p => drop.Contains(p));
            MapFilePersistence.MapDirty = true;
            return duplicates;
        }

        private static List<SharedPin> FindDuplicateDiscoveryPins()
        {
            List<SharedPin> duplicates = new List<SharedPin>();
            float maxDistance = AutoPinConfig.ActiveQuantitySearchRadius;
            if (maxDistance <= 0f) return duplicates;
            float maxDistanceSq = maxDistance * maxDistance;

            Dictionary<string, List<SharedPin>> kept = new Dictionary<string, List<SharedPin>>(StringComparer.OrdinalIgnoreCase);
            foreach (SharedPin pin in _pins)
            {
                if (pin.OwnerId != "auto" || string.IsNullOrEmpty(pin.Name)) continue;
                string baseName = BaseName(pin.Name);
                if (!kept.TryGetValue(baseName, out List<SharedPin> group))
                {
                    group = new List<SharedPin>();
                    kept[baseName] = group;
                }
                bool duplicate = false;
                foreach (SharedPin earlier in group)
                {
                    float dx = earlier.Pos.x - pin.Pos.x, dz = earlier.Pos.z - pin.Pos.z;
                    if (dx * dx + dz * dz <= maxDistanceSq) { duplicate = true; break; }
                }
                if (duplicate) duplicates.Add(pin);
                else group.Add(pin);
            }
            return duplicates;
        }

        // The label's abbreviation: "Cu 3" gives "Cu".
        private static string BaseName(string label)
        {
            int space = label.IndexOf(' ');
            return space >= 0 ? label.Substring(0, space) : label;
        }

        /// <summary>
        /// om_pincounts: the store's pins, and per abbreviation the discovery pins and the sum of
        /// their counts.
        /// </summary>
        public static List<string> BuildPinCountBreakdown()
        {
            List<SharedPin> auto = _pins.Where(p => p.OwnerId == "auto").ToList();
            List<string> lines = new List<string>
            {
                $"OneMapToRuleThemAll: {_pins.Count} pin(s) in the server store: {auto.Count} auto-discovery, {_pins.Count - auto.Count} player."
            };
            foreach (var group in auto.GroupBy(p => BaseName(p.Name ?? ""), StringComparer.OrdinalIgnoreCase).OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
                lines.Add($"  {group.Key}: {group.Count()} pin(s), total count {group.Sum(p => p.Count)}");
            return lines;
        }

        /// <summary>
        /// om_checkduplicatepins: what RemoveDuplicateDiscoveryPinsList would remove, per
        /// abbreviation, without removing anything.
        /// </summary>
        public static List<string> BuildDuplicateBreakdown()
        {
            List<SharedPin> duplicates = FindDuplicateDiscoveryPins();
            if (duplicates.Count == 0)
                return new List<string> { "OneMapToRuleThemAll: no duplicate auto-discovery pins found." };
            List<string> lines = new List<string>
            {
                $"OneMapToRuleThemAll: {duplicates.Count} duplicate auto-discovery pin(s) found (same abbreviation within {AutoPinConfig.ActiveQuantitySearchRadius:0.#}m of an earlier pin)."
            };
            lines.AddRange(CountsByAbbreviation(duplicates));
            return lines;
        }

        /// <summary>
        /// om_removeduplicatepins: the reply for the pins that were removed.
        /// </summary>
        public static List<string> SummariseDuplicates(List<SharedPin> removed)
        {
            if (removed.Count == 0)
                return new List<string> { "OneMapToRuleThemAll: no duplicate auto-discovery pins to remove." };
            List<string> lines = new List<string> { $"OneMapToRuleThemAll: removed {removed.Count} duplicate auto-discovery pin(s)." };
            lines.AddRange(CountsByAbbreviation(removed));
            return lines;
        }

        private static IEnumerable<string> CountsByAbbreviation(List<SharedPin> pins)
        {
            return pins.GroupBy(p => BaseName(p.Name), StringComparer.OrdinalIgnoreCase)
                .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                .Select(g => $"  {g.Key}: {g.Count()}");
        }

        // ------------------------------------------------------------------
        // Fog (server)
        // ------------------------------------------------------------------

        public static void SetExplored(int x, int y)
        {
            int index = y * MapSize + x;
            if (Explored[index]) return;
            Explored[index] = true;
            MapFilePersistence.MapDirty = true;
        }

        public static bool[] GetExplorationArray()
        {
            return Explored;
        }

        /// <summary>
        /// ORs <paramref name="src"/>[0..count) into the explored cells from
        /// <paramref name="startIndex"/> on; explored cells are never cleared.
        /// </summary>
        public static void MergeExplorationArray(bool[] src, int startIndex, int count)
        {
            bool changed = false;
            for (int i = 0; i < count; i++)
            {
                if (!src[i] || Explored[startIndex + i]) continue;
                Explored[startIndex + i] = true;
                changed = true;
            }
            if (changed) MapFilePersistence.MapDirty = true;
        }

        /// <summary>
        /// One fog chunk: int chunk, then cells [startIndex, startIndex + count) of
        /// <paramref name="arrOrNull"/> as bits, 32 to an int. A null array sends unexplored cells.
        /// </summary>
        public static ZPackage PackBoolArray(bool[] arrOrNull, int chunk, int startIndex, int count)
        {
            return PackCells(chunk, count, i => arrOrNull != null && arrOrNull[startIndex + i]);
        }

        /// <summary>
        /// As <see cref="PackBoolArray"/>, read from the minimap's explored bits.
        /// </summary>
        public static ZPackage PackBitArrayWindow(BitArray bits, int chunk, int startIndex, int count)
        {
            return PackCells(chunk, count, i => bits[startIndex + i]);
        }

        private static ZPackage PackCells(int chunk, int count, Func<int, bool> cell)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(chunk);
            for (int word = 0; word * BitsPerWord < count; word++)
            {
                int value = 0;
                for (int bit = 0; bit < BitsPerWord; bit++)
                {
                    int i = word * BitsPerWord + bit;
                    if (i < count && cell(i)) value |= 1 << bit;
                }
                pkg.Write(value);
            }
            pkg.SetPos(0);
            return pkg;
        }

        /// <summary>
        /// Reads <paramref name="count"/> cells packed by <see cref="PackBoolArray"/>, starting at
        /// the current position (after the chunk int the caller has read).
        /// </summary>
        public static bool[] UnpackBoolArray(ZPackage pkg, int count)
        {
            bool[] cells = new bool[count];
            for (int word = 0; word * BitsPerWord < count; word++)
            {
                int value = pkg.ReadInt();
                for (int bit = 0; bit < BitsPerWord; bit++)
                {
                    int i = word * BitsPerWord + bit;
                    if (i < count) cells[i] = (value & (1 << bit)) != 0;
                }
            }
            return cells;
        }

        // ------------------------------------------------------------------
        // Map file
        // ------------------------------------------------------------------

        /// <summary>
        /// The map file: int version, int map size, one bool per cell, int pin count, then the
        /// pins (name, position, type, checked, owner, keyword, count).
        /// </summary>
        public static ZPackage GetMapData()
        {
            return PackMap(Explored, _pins);
        }

        /// <summary>
        /// Loads a map file into the store, replacing its cells and pins. Version 1 files carry no
        /// keyword or count: their pins get an empty keyword and an unknown count.
        /// </summary>
        public static void SetMapData(ZPackage pkg)
        {
            pkg.SetPos(0);
            int version = pkg.ReadInt();
            int mapSize = pkg.ReadInt();
            bool[] explored = new bool[mapSize * mapSize];
            for (int i = 0; i < explored.Length; i++) explored[i] = pkg.ReadBool();
            int count = pkg.ReadInt();
            List<SharedPin> pins = new List<SharedPin>(count);
            for (int i = 0; i < count; i++) pins.Add(ReadPin(pkg, version >= FileVersionKeywords));

            Explored = explored;
            _pins.Clear();
            _pins.AddRange(pins);
            ModSettings.Log?.LogInfo($"[MapStateRepository] map data version {version} loaded: {pins.Count} pins, map size {mapSize}.");
        }

        /// <summary>
        /// An empty map: nothing explored, no pins.
        /// </summary>
        public static ZPackage Default()
        {
            return PackMap(new bool[MapSize * MapSize], new List<SharedPin>());
        }

        private static ZPackage PackMap(bool[] explored, List<SharedPin> pins)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(FileVersion);
            pkg.Write(MapSize);
            foreach (bool cell in explored) pkg.Write(cell);
            pkg.Write(pins.Count);
            foreach (SharedPin pin in pins) WritePin(pkg, pin);
            pkg.SetPos(0);
            return pkg;
        }
    }
}
