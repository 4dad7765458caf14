/*
 * Converts values to and from a compact byte format, and reads and writes the 7-bit
 * variable-length integers that the format uses for counts. Every value starts with a flags byte.
 * WriteValue and ReadValue handle primitives, strings, Guid, DateTime and arrays directly. Objects
 * that implement IExtensible or carry SlimSerializableAttribute are written property by property
 * through SerializeObject and DeserializeObject, and anything else goes to BinaryFormatter. A type
 * name is written only when the runtime type differs from the declared type, so the writer and the
 * reader must use the same declared types.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using Privobex.Serialization;
using Privobex.BuildMaster.Extensibility;
using static Privobex.Util;
using Privobex.BuildMaster.Web;

namespace Privobex.BuildMaster.Extensibility.Agents.Tcp
{
    /// <summary>
    /// Provides value object serialization to/from a byte array.
    /// </summary>
    public static class SlimBinaryFormatter
    {
        /// <summary>
        /// These are bits of the leading byte of each value. Null (no bits) means no payload
        /// follows. HasValue marks a payload, and BinaryFormatter marks a payload in that format
        /// with no type name. ImplicitType means the declared type applies and no type name
        /// follows.
        /// </summary>
        [Flags]
        private enum SerializationFlags : byte
        {
            Null = 0,
            HasValue = 1,
            BinaryFormatter = 2,
            ImplicitType = 4
        }
        /// <summary>
        /// Treats two properties as equal when their names match, whatever type declares them, so
        /// DeserializeObject can collapse duplicates by name. Two nulls compare equal, and null
        /// hashes to 0.
        /// </summary>
        private sealed class PropertyNameComparer : EqualityComparer<System.Reflection.PropertyInfo>
        {
            private PropertyNameComparer()
            {
            }

            public override bool Equals(System.Reflection.PropertyInfo x, System.Reflection.PropertyInfo y)
            {
                if (x == null)
                    return y == null;
                if (y == null)
                    return false;
                return x.Name == y.Name;
            }
            public override int GetHashCode(System.Reflection.PropertyInfo obj)
            {
                if (obj == null)
                    return 0;
                return obj.Name.GetHashCode();
            }

            public static readonly PropertyNameComparer Instance = new PropertyNameComparer();
        }

        /// <summary>
        /// Serializes the specified value to a byte array.
        /// </summary>
        /// <param name="obj">Value to serialize.</param>
        /// <returns>The serialized data.</returns>
        public static byte[] SerializeToByteArray(object obj)
        {
            // The declared type is object, so the root value carries an explicit type name or
            // takes the BinaryFormatter branch. This is what lets DeserializeFromByteArray pass no
            // declared type.
            var stream = new MemoryStream();
            WriteValue(new BinaryWriter(stream, Encoding.UTF8), typeof(object), obj);

            return stream.ToArray();
        }
        /// <summary>
        /// Deserializes the specified byte array.
        /// </summary>
        /// <param name="data">Byte array containing serialized data.</param>
        /// <returns>Value from the deserialized data.</returns>
        public static object DeserializeFromByteArray(byte[] data)
        {
            // The stream is read-only. Passing null as the type works only because
            // SerializeToByteArray makes the root self-describing.
            return ReadValue(new BinaryReader(new MemoryStream(data, false), Encoding.UTF8), null);
        }

        /// <summary>
        /// Writes a length-indicator integer to the specified byte array.
        /// </summary>
        /// <param name="data">Byte array.</param>
        /// <param name="offset">Current offset in the byte array.</param>
        /// <param name="length">The value to write.</param>
        public static void WriteLength(byte[] data, ref int offset, int length)
        {
            // Writes seven bits per byte, lowest group first, and sets the high bit on every byte
            // except the last. For example, 300 gives 0xAC (44 plus the continuation bit) followed
            // by 0x02. Zero gives a single 0x00 byte. The offset advances past the written bytes,
            // and the caller must size the array to hold them.
            do
            {
                var b = (byte)(length & 0x7F);
                length >>= 7;
                if (length != 0)
                {
                    b |= 0x80;
                }

                data[offset] = b;
                offset++;
            } while (length != 0);
        }
        /// <summary>
        /// Writes a length-indicator integer to the specified stream.
        /// </summary>
        /// <param name="stream">Stream.</param>
        /// <param name="length">The value to write.</param>
        public static void WriteLength(Stream stream, int length)
        {
            // Uses the same encoding as the array overload but writes one byte at a time to the
            // stream.
            do
            {
                var b = (byte)(length & 0x7F);
                length >>= 7;
                if (length != 0)
                {
                    b |= 0x80;
                }

                stream.WriteByte(b);
            } while (length != 0);
        }

        /// <summary>
        /// Reads a length-indicator integer from the specified byte array.
        /// </summary>
        /// <param name="data">Byte array.</param>
        /// <param name="offset">Current offset in the byte array.</param>
        /// <returns>The value read.</returns>
        public static int ReadLength(byte[] data, ref int offset)
        {
            // Reverses WriteLength: each byte adds its low seven bits at the next seven-bit
            // position until a byte without the high bit arrives. For example, 0xAC then 0x02
            // gives 44 + (2 << 7) = 300. The guard allows positions 0, 7, 14 and 21, so at most
            // four bytes are read and values up to 268,435,455 round-trip. A fifth continuation
            // byte throws InvalidOperationException.
            int value = 0;
            int bitOffset = 0;
            byte b;
            do
            {
                if (bitOffset >= (7 * 3 + 4))
                {
                    throw new InvalidOperationException();
                }

                b = data[offset];

                value |= (int)(b & 0x7F) << bitOffset;
                offset++;
                bitOffset += 7;
            } while ((b & 0x80) != 0);

            return value;
        }
        /// <summary>
        /// Reads a length-indicator integer from the specified stream.
        /// </summary>
        /// <param name="stream">Stream.</param>
        /// <returns>The value read.</returns>
        public static int ReadLength(Stream stream)
        {
            // Applies the same four-byte limit as the array overload. Reaching the end of the
            // stream before the final byte also throws InvalidOperationException.
            int value = 0;
            int bitOffset = 0;
            int read;
            do
            {
                if (bitOffset >= (7 * 3 + 4))
                {
                    throw new InvalidOperationException();
                }

                read = stream.ReadByte();
                if (read < 0)
                {
                    throw new InvalidOperationException();
                }

                value |= (int)(read & 0x7F) << bitOffset;
                bitOffset += 7;
            } while ((read & 0x80) != 0);

            return value;
        }

        private static void SerializeObject(BinaryWriter writer, object obj)
        {
            // Collects the readable and writable properties, public or not, that are marked
            // Persistent or SlimSerializable, from the types GetBaseTypes returns. Names are not
            // de-duplicated here, so a name listed under several types is written several times
            // and the reader sets it each time.
            var props = (from t in obj.GetType().GetBaseTypes()
                         from p in t.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                         where (p.GetCustomAttribute<PersistentAttribute>() != null || p.GetCustomAttribute<SlimSerializableAttribute>() != null) && p.CanRead && p.CanWrite
                         select p).ToArray();

            // The layout is the property count, then for each property its name as a
            // length-prefixed string and its value written against the declared property type.
            WriteLength(writer.BaseStream, props.Length);
            foreach (var p in props)
            {
                writer.Write(p.Name);
                WriteValue(writer, p.PropertyType, p.GetValue(obj, null));
            }
        }
        private static object DeserializeObject(BinaryReader reader, Type objType)
        {
            // The true argument allows a non-public parameterless constructor; a type without any
            // parameterless constructor makes this throw.
            var obj = Activator.CreateInstance(objType, true);
            // Applies the same filter as SerializeObject, but names are de-duplicated before
            // ToDictionary, which would otherwise throw on a repeated key.
            var props = (from t in objType.GetBaseTypes()
                         from p in t.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                         where (p.GetCustomAttribute<PersistentAttribute>() != null || p.GetCustomAttribute<SlimSerializableAttribute>() != null) && p.CanRead && p.CanWrite
                         select p).Distinct(PropertyNameComparer.Instance).ToDictionary(p => p.Name);

            var propCount = ReadLength(reader.BaseStream);
            for (int i = 0; i < propCount; i++)
            {
                var propName = reader.ReadString();
                // A name that the target type lacks throws KeyNotFoundException, so both ends need
                // matching property sets.
                var prop = props[propName];

                var valueType = prop.PropertyType;

                // Reading against the declared property type is what lets values written with
                // ImplicitType decode.
                var value = ReadValue(reader, valueType);
                prop.SetValue(obj, value, null);
            }

            return obj;
        }

        private static void WriteValue(BinaryWriter writer, Type type, object value)
        {
            // A null value is written as the single Null flags byte with no payload.
            if(object.Equals(value, null))
            {
                writer.Write((byte)SerializationFlags.Null);
                return;
            }

            var flags = SerializationFlags.HasValue;

            string typeName;
            // Example: a property declared as object that holds an int writes the int's full type
            // name and assembly name. An int? property holding 5 also writes a name, because the
            // boxed value's type is int.
            if (type != value.GetType())
            {
                typeName = value.GetType().FullName + "," + value.GetType().Assembly.GetName().Name;
            }
            else
            {
                typeName = string.Empty;
                flags |= SerializationFlags.ImplicitType;
            }

            // From here on the runtime type is used, so array elements below are declared with the
            // actual element type.
            type = value.GetType();

            // Enums are stored as their Int32 value, and ReadValue turns them back with
            // Enum.ToObject. An enum value outside the Int32 range makes Convert.ToInt32 throw.
            if (value is Int32 || value.GetType().IsEnum)
            {
                writer.Write((byte)flags);
                if (!string.IsNullOrEmpty(typeName))
                {
                    writer.Write(typeName);
                }

                writer.Write(Convert.ToInt32(value));
            }
            else if (value is Boolean)
            {
                writer.Write((byte)flags);
                if (!string.IsNullOrEmpty(typeName))
                {
                    writer.Write(typeName);
                }

                writer.Write((Boolean)value);
            }
            else if (value is Int16)
            {
                writer.Write((byte)flags);
                if (!string.IsNullOrEmpty(typeName))
                {
                    writer.Write(typeName);
                }

                writer.Write((Int16)value);
            }
            else if (value is Int64)
            {
                writer.Write((byte)flags);
                if (!string.IsNullOrEmpty(typeName))
                {
                    writer.Write(typeName);
                }

                writer.Write((Int64)value);
            }
            else if (value is Char)
            {
                writer.Write((byte)flags);
                if (!string.IsNullOrEmpty(typeName))
                {
                    writer.Write(typeName);
                }

                // The char is encoded with the writer's UTF-8 encoding, which ReadChar on the
                // UTF-8 reader decodes.
                writer.Write((Char)value);
            }
            else if (value is Single)
            {
                writer.Write((byte)flags);
                if (!string.IsNullOrEmpty(typeName))
                {
                    writer.Write(typeName);
                }

                writer.Write((Single)value);
            }
            else if (value is Double)
            {
                writer.Write((byte)flags);
                if (!string.IsNullOrEmpty(typeName))
                {
                    writer.Write(typeName);
                }

                writer.Write((Double)value);
            }
            else if (value is Decimal)
            {
                writer.Write((byte)flags);
                if (!string.IsNullOrEmpty(typeName))
                {
                    writer.Write(typeName);
                }

                writer.Write((Decimal)value);
            }
            else if (value is Byte)
            {
                writer.Write((byte)flags);
                if (!string.IsNullOrEmpty(typeName))
                {
                    writer.Write(typeName);
                }

                writer.Write((Byte)value);
            }
            else if (value is SByte)
            {
                writer.Write((byte)flags);
                if (!string.IsNullOrEmpty(typeName))
                {
                    writer.Write(typeName);
                }

                writer.Write((SByte)value);
            }
            else if (value is UInt16)
            {
                writer.Write((byte)flags);
                if (!string.IsNullOrEmpty(typeName))
                {
                    writer.Write(typeName);
                }

                writer.Write((UInt16)value);
            }
            else if (value is UInt32)
            {
                writer.Write((byte)flags);
                if (!string.IsNullOrEmpty(typeName))
                {
                    writer.Write(typeName);
                }

                writer.Write((UInt32)value);
            }
            else if (value is UInt64)
            {
                writer.Write((byte)flags);
                if (!string.IsNullOrEmpty(typeName))
                {
                    writer.Write(typeName);
                }

                writer.Write((UInt64)value);
            }
            else if (value is String)
            {
                writer.Write((byte)flags);
                if (!string.IsNullOrEmpty(typeName))
                {
                    writer.Write(typeName);
                }

                writer.Write((String)value);
            }
            else if (value is Guid)
            {
                writer.Write((byte)flags);
                if (!string.IsNullOrEmpty(typeName))
                {
                    writer.Write(typeName);
                }

                // A Guid is written as its 16 raw bytes, which matches ReadBytes(16) on read.
                writer.Write(((Guid)value).ToByteArray());
            }
            else if (value is DateTime)
            {
                writer.Write((byte)flags);
                if (!string.IsNullOrEmpty(typeName))
                {
                    writer.Write(typeName);
                }

                DateTime dt = (DateTime)value;
                // Ticks are followed by the Kind byte, so UTC, local and unspecified values come
                // back with the same kind.
                writer.Write(dt.Ticks);
                writer.Write((byte)dt.Kind);
            }
            else if (value is Byte[])
            {
                writer.Write((byte)flags);
                if (!string.IsNullOrEmpty(typeName))
                {
                    writer.Write(typeName);
                }

                // A byte[] is written as a length and then the raw bytes, which ReadValue reads
                // back in one call. This branch must come before the general Array branch, because
                // byte[] is also an Array.
                var array = (Byte[])value;
                WriteLength(writer.BaseStream, array.Length);

                writer.Write(array);
            }
            else if (value is Array)
            {
                writer.Write((byte)flags);
                if (!string.IsNullOrEmpty(typeName))
                {
                    writer.Write(typeName);
                }

                // Other arrays write their length, then each element as a full value with its own
                // flags byte. For example, int[] {1, 2} writes length 2, then flags 0x05 (HasValue
                // | ImplicitType) and four bytes for each element. Elements whose type differs
                // from the element type carry their own type name.
                var array = (Array)value;
                WriteLength(writer.BaseStream, array.Length);

                foreach (var item in array)
                {
                    WriteValue(writer, type.GetElementType(), item);
                }
            }
            else if (typeof(IExtensible).IsAssignableFrom(type) || type.IsDefined(typeof(SlimSerializableAttribute), false))
            {
                // Types that implement IExtensible, or that carry SlimSerializableAttribute
                // directly (not inherited), are written property by property after the flags byte
                // and any type name.
                writer.Write((byte)flags);
                if (!string.IsNullOrEmpty(typeName))
                {
                    writer.Write(typeName);
                }

                SerializeObject(writer, value);
            }
            else
            {
                // Binary Serialization with no options
                writer.Write((byte)(SerializationFlags.HasValue | SerializationFlags.BinaryFormatter));
                // The flags byte already written omits ImplicitType and any type name, because a
                // BinaryFormatter payload carries its own type information. A value
                // BinaryFormatter cannot serialize makes this throw.
                new BinaryFormatter().Serialize(writer.BaseStream, value);
            }
        }
        private static object ReadValue(BinaryReader reader, Type type)
        {
            // Only the HasValue bit decides whether the value is null.
            SerializationFlags flags = (SerializationFlags)reader.ReadByte();
            if ((flags & SerializationFlags.HasValue) == SerializationFlags.Null)
            {
                // no value
                return null;
            }

            // BinaryFormatter payloads are checked before any type name is read, because none was
            // written for them.
            if ((flags & SerializationFlags.BinaryFormatter) == SerializationFlags.BinaryFormatter)
            {
                // binary serialization
                return new BinaryFormatter().Deserialize(reader.BaseStream);
            }

            // Type.GetType is called with throwOnError set, so a type name that cannot be resolved
            // throws here instead of returning null.
            if((flags & SerializationFlags.ImplicitType) != SerializationFlags.ImplicitType)
            {
                // explicit type
                type = Type.GetType(reader.ReadString(), true);
            }

            // Unwraps Nullable<T>, so a declared int? reads an int payload.
            type = Nullable.GetUnderlyingType(type) ?? type;
            // The branches mirror WriteValue's payload layouts, and each must consume exactly the
            // bytes its writer branch produced.
            if (type == typeof(Int32))
            {
                return reader.ReadInt32();
            }
            else if (type == typeof(Boolean))
            {
                return reader.ReadBoolean();
            }
            else if (type == typeof(Int16))
            {
                return reader.ReadInt16();
            }
            else if (type == typeof(Int64))
            {
                return reader.ReadInt64();
            }
            else if (type == typeof(Char))
            {
                return reader.ReadChar();
            }
            else if (type == typeof(Single))
            {
                return reader.ReadSingle();
            }
            else if (type == typeof(Double))
            {
                return reader.ReadDouble();
            }
            else if (type == typeof(Decimal))
            {
                return reader.ReadDecimal();
            }
            else if (type == typeof(Byte))
            {
                return reader.ReadByte();
            }
            else if (type == typeof(SByte))
            {
                return reader.ReadSByte();
            }
            else if (type == typeof(UInt16))
            {
                return reader.ReadUInt16();
            }
            else if (type == typeof(UInt32))
            {
                return reader.ReadUInt32();
            }
            else if (type == typeof(UInt64))
            {
                return reader.ReadUInt64();
            }
            else if (type == typeof(String))
            {
                return reader.ReadString();
            }
            else if (type == typeof(Guid))
            {
                return new Guid(reader.ReadBytes(16));
            }
            else if (type == typeof(DateTime))
            {
                var ticks = reader.ReadInt64();
                var kind = (DateTimeKind)reader.ReadByte();
                return new DateTime(ticks, kind);
            }
            else if (type.IsEnum)
            {
                // Enum values were written as Int32, so they are read that way and converted back
                // to the enum type.
                var value = reader.ReadInt32();
                return Enum.ToObject(type, value);
            }
            else if (type.IsArray)
            {
                // Both byte[] and other arrays start with the length written by WriteLength.
                var arrayLength = ReadLength(reader.BaseStream);
                if (type == typeof(byte[]))
                {
                    return reader.ReadBytes(arrayLength);
                }
                else
                {
                    // Each element is read against the element type, matching the implicit typing
                    // used when the element was written.
                    var array = System.Array.CreateInstance(type.GetElementType(), arrayLength);

                    for (int i = 0; i < arrayLength; i++)
                    {
                        array.SetValue(ReadValue(reader, type.GetElementType()), i);
                    }

                    return array;
                }
            }
            else if (typeof(IExtensible).IsAssignableFrom(type) || type.IsDefined(typeof(SlimSerializableAttribute), false))
            {
                // Rebuilds the object through DeserializeObject, which calls back into ReadValue
                // for each property.
                return DeserializeObject(reader, type);
            }
            else
            {
                // Any other type has no layout here and throws. Values written through
                // BinaryFormatter never reach this point, because they return earlier.
                throw new InvalidOperationException();
            }
        }
    }
}
