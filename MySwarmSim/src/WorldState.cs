/*
 * Turns a World into one flat byte array and back by reflection. Save walks every snapshotted
 * field in a fixed order and appends its value. Load walks the same fields of an existing world in
 * the same order and overwrites each one with the next value read. Write and Read recurse into
 * arrays, structs and referenced objects, so the stream carries no names, type tags, lengths or
 * header. Both ends agree only when they run the same types with the same array sizes, and
 * FieldsOf is the one place that fixes the order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace MySwarm.Sim
{
    /// <summary>
    /// Instantané complet d'un monde, pour l'invité qui rejoint une partie en cours.
    /// Every instance field of World and of what it holds (members, hero stats, grid, nested
    /// structs) is written, private ones included, except those marked [Transient]. Load overwrites
    /// a world built from the same SimConfig in place: arrays and objects are filled element by
    /// element, never replaced, so their sizes must match.
    /// </summary>
    public static class WorldState
    {
        /// <summary>
        /// Per-type field lists, built on first use and reused afterwards; it is locked because
        /// this static cache can be reached from several threads at once.
        /// </summary>
        private static readonly Dictionary<Type, FieldInfo[]> FieldCache = new Dictionary<Type, FieldInfo[]>();

        public static byte[] Save(World w)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            WriteFields(writer, w);
            // Flush pushes anything the BinaryWriter still buffers into the MemoryStream before
            // ToArray copies it out.
            writer.Flush();
            return stream.ToArray();
        }

        public static void Load(World w, byte[] data)
        {
            var reader = new BinaryReader(new MemoryStream(data));
            // The reader stops as soon as the world's fields are filled, so any bytes left over in
            // data are never looked at.
            ReadFields(reader, w);
        }

        /// <summary>
        /// The snapshotted fields of a type, in metadata order so that both ends read the same
        /// sequence.
        /// </summary>
        private static FieldInfo[] FieldsOf(Type type)
        {
            lock (FieldCache)
            {
                if (FieldCache.TryGetValue(type, out FieldInfo[] fields)) return fields;
                var list = new List<FieldInfo>();
                foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (!f.IsDefined(typeof(TransientAttribute), false)) list.Add(f);
                // GetFields promises no order, so the list is sorted by metadata token, which is
                // fixed within one assembly; Save and Load must run the same build for the
                // sequences to line up.
                list.Sort((a, b) => a.MetadataToken.CompareTo(b.MetadataToken));
                fields = list.ToArray();
                FieldCache[type] = fields;
                return fields;
            }
        }

        private static void WriteFields(BinaryWriter writer, object owner)
        {
            // Each value is dispatched on its field's declared type; a class-typed field then
            // recurses through WriteFields into the runtime type of the object it holds.
            foreach (FieldInfo f in FieldsOf(owner.GetType())) Write(writer, f.GetValue(owner), f.FieldType);
        }

        private static void ReadFields(BinaryReader reader, object owner)
        {
            // A struct owner is a boxed copy: the caller stores it back.
            foreach (FieldInfo f in FieldsOf(owner.GetType())) f.SetValue(owner, Read(reader, f.GetValue(owner), f.FieldType));
        }

        private static void Write(BinaryWriter writer, object value, Type type)
        {
            if (type.IsArray)
            {
                var array = (Array)value;
                Type element = type.GetElementType();
                if (element.IsPrimitive || element.IsEnum)
                {
                    // A primitive or enum array is written as one raw block in memory byte order,
                    // with no length prefix. For example, an int[3] becomes 12 bytes, and Read
                    // takes the count from the receiving array.
                    var bytes = new byte[Buffer.ByteLength(array)];
                    Buffer.BlockCopy(array, 0, bytes, 0, bytes.Length);
                    writer.Write(bytes);
                }
                else
                {
                    for (int i = 0; i < array.Length; i++) Write(writer, array.GetValue(i), element);
                }
                return;
            }
            switch (Type.GetTypeCode(type))
            {
                // Type.GetTypeCode reports an enum's underlying type, and a boxed enum may be
                // unboxed to that type, so enum fields are handled by these cases too.
                case TypeCode.Boolean: writer.Write((bool)value); return;
                case TypeCode.Byte: writer.Write((byte)value); return;
                case TypeCode.UInt16: writer.Write((ushort)value); return;
                case TypeCode.Int32: writer.Write((int)value); return;
                case TypeCode.UInt32: writer.Write((uint)value); return;
                case TypeCode.UInt64: writer.Write((ulong)value); return;
                case TypeCode.Single: writer.Write((float)value); return;
                case TypeCode.Double: writer.Write((double)value); return;
                default: WriteFields(writer, value); return;
            }
        }

        private static object Read(BinaryReader reader, object current, Type type)
        {
            if (type.IsArray)
            {
                var array = (Array)current;
                Type element = type.GetElementType();
                if (element.IsPrimitive || element.IsEnum)
                {
                    // Reads exactly as many bytes as the existing array holds, so a
                    // different-sized array on this side would shift every later field.
                    byte[] bytes = reader.ReadBytes(Buffer.ByteLength(array));
                    Buffer.BlockCopy(bytes, 0, array, 0, bytes.Length);
                }
                else
                {
                    // Each element is stored back with SetValue because a struct element comes out
                    // of GetValue as a boxed copy, which Read then fills.
                    for (int i = 0; i < array.Length; i++) array.SetValue(Read(reader, array.GetValue(i), element), i);
                }
                return array;
            }
            object value;
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean: value = reader.ReadBoolean(); break;
                case TypeCode.Byte: value = reader.ReadByte(); break;
                case TypeCode.UInt16: value = reader.ReadUInt16(); break;
                case TypeCode.Int32: value = reader.ReadInt32(); break;
                case TypeCode.UInt32: value = reader.ReadUInt32(); break;
                case TypeCode.UInt64: value = reader.ReadUInt64(); break;
                case TypeCode.Single: value = reader.ReadSingle(); break;
                case TypeCode.Double: value = reader.ReadDouble(); break;
                // The object or boxed struct is filled in place and returned, so the caller's
                // SetValue stores the filled box back into the field or array element.
                default: ReadFields(reader, current); return current;
            }
            // The readers return the underlying type: for an int-based enum, ReadInt32 gives a
            // boxed 2, and Enum.ToObject turns it into the enum value 2, which FieldInfo.SetValue
            // accepts.
            return type.IsEnum ? Enum.ToObject(type, value) : value;
        }
    }
}
