using System;
using System.Collections.Generic;
using System.Text;

namespace OneMapToRuleThemAll
{
    /// <summary>
    /// Hand-rolled serializer for server-authoritative config sync.
    ///
    /// Two layers:
    ///
    /// 1. <b>Record helpers</b> — <see cref="WriteRecords{T}"/> /
    ///    <see cref="ReadRecords{T}"/> for custom <see cref="ZPackage"/> payloads.
    ///    A schema byte precedes the records and is handed to the reader
    ///    callback so it can decode older layouts.
    ///
    /// 2. <b>Typed value bundle</b> — <see cref="ConfigBundle"/> for generic
    ///    key/value configuration sync using the <see cref="ZPackage"/>
    ///    read/write overloads.  Each value is self-describing: a type-tag byte
    ///    precedes it so lookups are by key rather than write order.  Reading
    ///    stops at an unknown type tag; missing keys fall back to defaults.
    /// </summary>
    public static class ConfigCodec
    {
        // ── Wire format ────────────────────────────────────────────────
        //   layout   := byte schemaVersion
        //               int  count
        //               { record } * count
        //   record{T}:= caller-defined (must be self-symmetric).
        // ───────────────────────────────────────────────────────────────

        /// <summary>Write a length-prefixed record list at the existing position.</summary>
        public static void WriteRecords<T>(ZPackage z, byte schema, IList<T> items, Action<ZPackage, T> writeOne)
        {
            // The order is schema byte, count, then records. ReadRecords reads them back in
            // exactly this order.
            z.Write(schema);
            z.Write(items.Count);
            foreach (var item in items)
                writeOne(z, item);
        }

        /// <summary>Read a length-prefixed record list at the existing position.</summary>
        public static List<T> ReadRecords<T>(ZPackage z, Func<ZPackage, byte, T> readOne)
        {
            // The schema byte from the wire is passed to every readOne call, so a reader can
            // branch on older layouts.
            byte schema = z.ReadByte();
            int count = z.ReadInt();
            var list = new List<T>();
            // A zero or negative count yields an empty list. Each readOne must consume exactly the
            // bytes its writeOne produced, or every later record is misaligned.
            for (int i = 0; i < count; i++)
                list.Add(readOne(z, schema));
            return list;
        }

        // ─────────────────────────────────────────────────────────────
        //  Typed value bundle  (schema = ConfigBundle.Schema)
        // ─────────────────────────────────────────────────────────────

        // Type tags written before every value.
        private const byte TagBool   = 0;
        private const byte TagInt    = 1;
        private const byte TagFloat  = 2;
        private const byte TagString = 3;

        public sealed class ConfigBundle
        {
            public byte Schema { get; private set; }
            /// <summary>
            /// _order keeps first-insertion order, so WriteTo emits keys in a stable sequence.
            /// Overwriting a key keeps its original position.
            /// </summary>
            private readonly List<string>                  _order  = new List<string>();
            private readonly Dictionary<string, object>    _values = new Dictionary<string, object>();
            private readonly Dictionary<string, byte>      _tags   = new Dictionary<string, byte>();

            public ConfigBundle(byte schema = 1) { Schema = schema; }

            public ConfigBundle Put(string key, bool   v) { Set(key, TagBool,   v); return this; }
            public ConfigBundle Put(string key, int    v) { Set(key, TagInt,    v); return this; }
            public ConfigBundle Put(string key, float  v) { Set(key, TagFloat,  v); return this; }
            /// <summary>
            /// A null string is stored as an empty string, so WriteTo never has to write a null.
            /// </summary>
            public ConfigBundle Put(string key, string v) { Set(key, TagString, v ?? ""); return this; }

            /// <summary>
            /// The tag is replaced together with the value. Putting an int under a key that held a
            /// bool changes both.
            /// </summary>
            private void Set(string key, byte tag, object v)
            {
                if (!_values.ContainsKey(key)) _order.Add(key);
                _values[key] = v;
                _tags[key]   = tag;
            }

            /// <summary>
            /// Getters check the stored runtime type, so a type mismatch returns the default. For
            /// example, GetInt on a key stored as float returns d.
            /// </summary>
            public bool   GetBool  (string key, bool   d = false) => _values.TryGetValue(key, out var o) && o is bool   b ? b : d;
            public int    GetInt   (string key, int    d = 0     ) => _values.TryGetValue(key, out var o) && o is int    i ? i : d;
            public float  GetFloat (string key, float  d = 0f    ) => _values.TryGetValue(key, out var o) && o is float  f ? f : d;
            public string GetString(string key, string d = ""    ) => _values.TryGetValue(key, out var o) && o is string s ? s : d;

            public void WriteTo(ZPackage z)
            {
                z.Write(Schema);
                z.Write(_order.Count);
                foreach (string key in _order)
                {
                    z.Write(key);
                    byte tag = _tags[key];
                    z.Write(tag);
                    switch (tag)
                    {
                        case TagBool:   z.Write((bool)  _values[key]); break;
                        case TagInt:    z.Write((int)   _values[key]); break;
                        case TagFloat:  z.Write((float) _values[key]); break;
                        // The default branch covers TagString. Tags only come from Put or
                        // ReadFrom, and both set only the four known tags.
                        default:        z.Write((string)_values[key]); break;
                    }
                }
            }

            public ZPackage ToPackage()
            {
                var z = new ZPackage();
                WriteTo(z);
                // This rewinds the package so a reader starts at the schema byte.
                z.SetPos(0);
                return z;
            }

            public static ConfigBundle ReadFrom(ZPackage z)
            {
                byte schema = z.ReadByte();
                int  count  = z.ReadInt();
                // The bundle keeps the sender's schema byte rather than the local default.
                var bundle  = new ConfigBundle(schema);
                for (int i = 0; i < count; i++)
                {
                    string key = z.ReadString();
                    byte   tag = z.ReadByte();
                    switch (tag)
                    {
                        // A key repeated on the wire keeps its first position, and the later value
                        // wins.
                        case TagBool:   bundle.Set(key, tag, z.ReadBool());   break;
                        case TagInt:    bundle.Set(key, tag, z.ReadInt());    break;
                        case TagFloat:  bundle.Set(key, tag, z.ReadSingle()); break;
                        case TagString: bundle.Set(key, tag, z.ReadString()); break;
                        // Reading has to stop here because the length of an unknown value is not
                        // known, so the remaining bytes cannot be skipped. Entries read so far are
                        // kept.
                        default:        return bundle; // unknown tag — stop, caller uses GetX defaults
                    }
                }
                return bundle;
            }
        }

        // ── Debug self-test ───────────────────────────────────────────

        /// <summary>
        /// Quick round-trip sanity check.  Logs OK / FAILED to the mod log.
        /// </summary>
        public static void SelfTest()
        {
            try
            {
                var orig = new ConfigBundle(1)
                    .Put("b", true)
                    .Put("i", 42)
                    .Put("f", 3.5f)
                    .Put("s", "hello");
                var z   = orig.ToPackage();
                var dec = ConfigBundle.ReadFrom(z);

                // Exact float equality holds here because 3.5 is exactly representable in binary.
                bool ok = dec.GetBool  ("b", false) == true
                       && dec.GetInt   ("i", 0)     == 42
                       && dec.GetFloat ("f", 0f)    == 3.5f
                       && dec.GetString("s", "")    == "hello"
                       && dec.GetBool  ("missing", true) == true; // falls back to default

                if (!ok)
                    ModSettings.Log?.LogWarning("[ConfigCodec] round-trip self-test FAILED.");
                else
                    ModSettings.Log?.LogInfo   ("[ConfigCodec] round-trip self-test OK.");
            }
            catch (Exception e)
            {
                ModSettings.Log?.LogWarning($"[ConfigCodec] self-test threw: {e.Message}");
            }
        }
    }
}
