/*
 * Converts records to and from the binary layout described below by walking a value's declared
 * type recursively. WriteValue and ReadValue choose the same branch for the same type, so a reader
 * must be given the type the writer used. Reading checks the format version, null flags, counts,
 * member lengths and that all bytes were consumed, and it turns read failures into
 * BytesCorruptedException. Member lists are built once per type by reflection and shared under a
 * lock. Types named in the bytes are resolved by FindType, which GetCustomType also exposes to the
 * index code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using TortaliaSoftware.NinjaDatabasePro;

namespace TortaliaSoftware.Serialization
{
    /// <summary>
    /// Turns records into a compact binary form and back.
    /// Data Format:
    ///     Format version (byte)
    ///     Value: null flag (byte) for reference and nullable types, then
    ///         primitives, DateTime, Guid, TimeSpan: fixed size; enums: as their underlying type
    ///         string: UTF8 byte count (int) + bytes; byte[]: count (int) + bytes
    ///         lists, arrays: count (int) + values; dictionaries: count (int) + key, value pairs
    ///         object, interface or abstract type: assembly-qualified name of the value's type + value
    ///         other types: member count (int) + [name (string), length (int), value] ordered by name
    /// Members are public fields and public read/write properties, except [IgnoreColumn] members and
    /// [ForeignKey] members, which the database saves as records of their own.  Stored members
    /// missing from the class are skipped, and class members missing from the bytes keep their
    /// default value.
    /// </summary>
    internal class Serializer
    {
        /// <summary>
        /// Written first and checked first by Deserialize, which rejects bytes that start with any
        /// other value.
        /// </summary>
        private const byte FORMAT_VERSION = 1;

        /// <summary>
        /// Static and thread safe dictionary: Key=Type Value=Stored members by name
        /// </summary>
        private static readonly Dictionary<Type, SortedDictionary<string, MemberInfo>> _typeMembers =
            new Dictionary<Type, SortedDictionary<string, MemberInfo>>();

        /// <summary>
        /// The static type T drives the layout, so a derived object passed as a concrete base class
        /// is written with only the base members.
        /// </summary>
        public byte[] Serialize<T>(T value)
        {
            return Serialize(value, typeof(T));
        }

        public T Deserialize<T>(byte[] data)
        {
            return (T)Deserialize(data, typeof(T));
        }

        public byte[] Serialize(object value, Type type)
        {
            using (MemoryStream memStream = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(memStream, Encoding.UTF8))
                {
                    writer.Write(FORMAT_VERSION);
                    WriteValue(writer, value, type);
                }

                return memStream.ToArray();
            }
        }

        /// <exception cref="BytesCorruptedException">The bytes are not a value of the type.</exception>
        public object Deserialize(byte[] data, Type type)
        {
            try
            {
                using (BinaryReader reader = new BinaryReader(new MemoryStream(data), Encoding.UTF8))
                {
                    if (reader.ReadByte() != FORMAT_VERSION)
                    {
                        throw Corrupted(type, null);
                    }

                    object value = ReadValue(reader, type);

                    // Leftover bytes mean the data was not written as this type. For example, five
                    // bytes holding the version and an int, read as a byte, stop at position 2 and
                    // are rejected.
                    if (reader.BaseStream.Position != data.Length)
                    {
                        throw Corrupted(type, null);
                    }

                    return value;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ArgumentException || ex is FormatException || ex is OverflowException)
            {
                // Only these exception kinds are wrapped, with the original kept as the inner
                // exception, and a short read's EndOfStreamException is an IOException. Any other
                // exception, such as one thrown by a property setter, propagates unchanged.
                throw Corrupted(type, ex);
            }
        }

        /// <summary>
        /// Finds a type by its assembly-qualified name, preferring assemblies already loaded.
        /// </summary>
        /// <param name="assemblyQualifiedName">The assembly-qualified name.</param>
        /// <param name="messageFormat">Message of the exception when the type is missing; {0} is the name.</param>
        /// <exception cref="NinjaDbProException">The type cannot be found.</exception>
        public static Type GetCustomType(string assemblyQualifiedName, string messageFormat)
        {
            Type type = FindType(assemblyQualifiedName);

            if (type == null)
            {
                throw new NinjaDbProException(messageFormat, assemblyQualifiedName);
            }

            return type;
        }

        private static Type FindType(string assemblyQualifiedName)
        {
            // An assembly loaded outside the default load context would be loaded a second time by
            // name, giving a Type unequal to the one the application uses.  The type resolver is
            // given because Mono fails on names without an assembly when it is left null.
            return Type.GetType(assemblyQualifiedName,
                       name => AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name),
                       (assembly, name, ignoreCase) => assembly != null ? assembly.GetType(name, false, ignoreCase) : Type.GetType(name, false, ignoreCase),
                       false)
                   ?? Type.GetType(assemblyQualifiedName, false);
        }

        private static BytesCorruptedException Corrupted(Type type, Exception innerException)
        {
            return new BytesCorruptedException(string.Format("The bytes are not a valid {0}.", type), innerException);
        }

        /// <summary>
        /// Classes, interfaces, arrays, strings and Nullable&lt;T&gt; get the one-byte null flag,
        /// while other value types are written without it.
        /// </summary>
        private static bool IsNullable(Type type)
        {
            return !type.IsValueType || Nullable.GetUnderlyingType(type) != null;
        }

        /// <summary>
        /// These declared types do not fix the concrete class, so the runtime type's name is stored
        /// to read the value back.
        /// </summary>
        private static bool IsPolymorphic(Type type)
        {
            return type == typeof(object) || type.IsInterface || type.IsAbstract;
        }

        private void WriteValue(BinaryWriter writer, object value, Type type)
        {
            if (IsNullable(type))
            {
                // BinaryWriter writes a bool as one byte, 1 or 0, which ReadValue checks.
                writer.Write(value != null);
                if (value == null)
                {
                    return;
                }

                // After the flag, int? continues as int, so int? 5 is written as 01 05 00 00 00.
                type = Nullable.GetUnderlyingType(type) ?? type;

                if (IsPolymorphic(type))
                {
                    // From here on the runtime type is used, so a string inside a List<object> is
                    // written as a flag, the type name, then the string.
                    type = value.GetType();
                    WriteString(writer, type.AssemblyQualifiedName);
                }
            }

            if (type.IsEnum)
            {
                // Only the underlying number is stored, so renaming an enum member keeps old bytes
                // readable but renumbering changes their meaning.
                type = Enum.GetUnderlyingType(type);
                value = Convert.ChangeType(value, type);
            }

            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean: writer.Write((bool)value); return;
                // A char is stored as its two-byte UTF-16 code unit rather than through
                // BinaryWriter's UTF8 char writing.
                case TypeCode.Char: writer.Write((ushort)(char)value); return;
                case TypeCode.SByte: writer.Write((sbyte)value); return;
                case TypeCode.Byte: writer.Write((byte)value); return;
                case TypeCode.Int16: writer.Write((short)value); return;
                case TypeCode.UInt16: writer.Write((ushort)value); return;
                case TypeCode.Int32: writer.Write((int)value); return;
                case TypeCode.UInt32: writer.Write((uint)value); return;
                case TypeCode.Int64: writer.Write((long)value); return;
                case TypeCode.UInt64: writer.Write((ulong)value); return;
                case TypeCode.Single: writer.Write((float)value); return;
                case TypeCode.Double: writer.Write((double)value); return;
                case TypeCode.Decimal: writer.Write((decimal)value); return;
                // ToBinary keeps the DateTimeKind along with the ticks, and FromBinary restores
                // both.
                case TypeCode.DateTime: writer.Write(((DateTime)value).ToBinary()); return;
                case TypeCode.String: WriteString(writer, (string)value); return;
            }

            if (type == typeof(Guid))
            {
                // Always 16 bytes, matching ReadBytes(16) in ReadValue.
                writer.Write(((Guid)value).ToByteArray());
            }
            else if (type == typeof(TimeSpan))
            {
                writer.Write(((TimeSpan)value).Ticks);
            }
            else if (type == typeof(byte[]))
            {
                // byte[] is tested before IList, which it also implements, so its bytes are
                // written in one call after the count.
                WriteBytes(writer, (byte[])value);
            }
            else if (typeof(IDictionary).IsAssignableFrom(type))
            {
                // Key and value types come from IDictionary<K,V>, and a non-generic dictionary
                // falls back to object, so each key and value carries its type name.
                Type[] itemTypes = GetItemTypes(type, typeof(IDictionary<,>), 2);
                writer.Write(((IDictionary)value).Count);
                foreach (DictionaryEntry entry in (IDictionary)value)
                {
                    WriteValue(writer, entry.Key, itemTypes[0]);
                    WriteValue(writer, entry.Value, itemTypes[1]);
                }
            }
            else if (typeof(IList).IsAssignableFrom(type))
            {
                // Arrays use their element type, and a non-generic IList falls back to object
                // items.
                Type itemType = GetItemTypes(type, typeof(IList<>), 1)[0];
                writer.Write(((IList)value).Count);
                foreach (object item in (IList)value)
                {
                    WriteValue(writer, item, itemType);
                }
            }
            else
            {
                // Members go out in ordinal name order, so a given type produces the same member
                // sequence on every write.
                SortedDictionary<string, MemberInfo> members = GetMembers(type);
                writer.Write(members.Count);
                foreach (MemberInfo member in members.Values)
                {
                    WriteString(writer, member.Name);

                    // The length is written after the value so a reader can skip an unknown member.
                    long lengthPosition = writer.BaseStream.Position;
                    // A four-byte placeholder for the length, overwritten once the value's size is
                    // known.
                    writer.Write(0);
                    WriteValue(writer, GetValue(member, value), GetMemberType(member));
                    long end = writer.BaseStream.Position;
                    writer.BaseStream.Position = lengthPosition;
                    // The length excludes its own four bytes, so an int member stores 4 and a null
                    // string member stores 1.
                    writer.Write((int)(end - lengthPosition - 4));
                    // Moves back to the end so the next member follows the value.
                    writer.BaseStream.Position = end;
                }
            }
        }

        private object ReadValue(BinaryReader reader, Type type)
        {
            if (IsNullable(type))
            {
                byte hasValue = reader.ReadByte();
                // Any flag byte other than 0 or 1 means the bytes are not in this format.
                if (hasValue > 1)
                {
                    throw Corrupted(type, null);
                }
                if (hasValue == 0)
                {
                    return null;
                }

                type = Nullable.GetUnderlyingType(type) ?? type;

                if (IsPolymorphic(type))
                {
                    // FindType returns null instead of throwing, so an unknown name becomes a
                    // corruption error, as does a known type that cannot be assigned to the
                    // declared type.
                    Type valueType = FindType(ReadString(reader));
                    if (valueType == null || !type.IsAssignableFrom(valueType))
                    {
                        throw Corrupted(type, null);
                    }
                    type = valueType;
                }
            }

            if (type.IsEnum)
            {
                return Enum.ToObject(type, ReadValue(reader, Enum.GetUnderlyingType(type)));
            }

            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean: return reader.ReadBoolean();
                case TypeCode.Char: return (char)reader.ReadUInt16();
                case TypeCode.SByte: return reader.ReadSByte();
                case TypeCode.Byte: return reader.ReadByte();
                case TypeCode.Int16: return reader.ReadInt16();
                case TypeCode.UInt16: return reader.ReadUInt16();
                case TypeCode.Int32: return reader.ReadInt32();
                case TypeCode.UInt32: return reader.ReadUInt32();
                case TypeCode.Int64: return reader.ReadInt64();
                case TypeCode.UInt64: return reader.ReadUInt64();
                case TypeCode.Single: return reader.ReadSingle();
                case TypeCode.Double: return reader.ReadDouble();
                case TypeCode.Decimal: return reader.ReadDecimal();
                case TypeCode.DateTime: return DateTime.FromBinary(reader.ReadInt64());
                case TypeCode.String: return ReadString(reader);
            }

            if (type == typeof(Guid))
            {
                return new Guid(reader.ReadBytes(16));
            }
            if (type == typeof(TimeSpan))
            {
                return new TimeSpan(reader.ReadInt64());
            }
            if (type == typeof(byte[]))
            {
                return ReadBytes(reader);
            }
            if (typeof(IDictionary).IsAssignableFrom(type))
            {
                Type[] itemTypes = GetItemTypes(type, typeof(IDictionary<,>), 2);
                // Passing true also allows a non-public parameterless constructor, and the type is
                // concrete here because interface and abstract types were replaced above.
                IDictionary dictionary = (IDictionary)Activator.CreateInstance(type, true);
                // A duplicate key makes Add throw ArgumentException, which Deserialize reports as
                // corrupted bytes.
                for (int count = ReadCount(reader); count > 0; count--)
                {
                    dictionary.Add(ReadValue(reader, itemTypes[0]), ReadValue(reader, itemTypes[1]));
                }
                return dictionary;
            }
            if (typeof(IList).IsAssignableFrom(type))
            {
                Type itemType = GetItemTypes(type, typeof(IList<>), 1)[0];
                int count = ReadCount(reader);
                // Arrays are created at full length and filled by index, because Add on a
                // fixed-size array throws.
                IList list = type.IsArray ? Array.CreateInstance(itemType, count) : (IList)Activator.CreateInstance(type, true);
                for (int i = 0; i < count; i++)
                {
                    object item = ReadValue(reader, itemType);
                    if (type.IsArray)
                    {
                        list[i] = item;
                    }
                    else
                    {
                        list.Add(item);
                    }
                }
                return list;
            }

            // Members missing from the bytes keep whatever the parameterless constructor set.
            object instance = Activator.CreateInstance(type, true);
            SortedDictionary<string, MemberInfo> members = GetMembers(type);
            for (int count = ReadCount(reader); count > 0; count--)
            {
                string name = ReadString(reader);
                // The stored length is read before Position is added, so end is where this
                // member's value stops.
                long end = ReadCount(reader) + reader.BaseStream.Position;

                MemberInfo member;
                if (members.TryGetValue(name, out member))
                {
                    SetValue(member, instance, ReadValue(reader, GetMemberType(member)));
                    // A known member must use exactly its stored length. For example, a member
                    // stored as a long but now declared int reads 4 of 8 bytes and is rejected.
                    if (reader.BaseStream.Position != end)
                    {
                        throw Corrupted(type, null);
                    }
                }
                else
                {
                    // A stored member that the class no longer has is jumped over unread.
                    reader.BaseStream.Position = end;
                }
            }
            return instance;
        }

        private static void WriteBytes(BinaryWriter writer, byte[] bytes)
        {
            // WriteValue handles null with its flag before calling this, so the array here is not
            // null.
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }

        private static byte[] ReadBytes(BinaryReader reader)
        {
            // ReadCount has already ensured that this many bytes remain.
            return reader.ReadBytes(ReadCount(reader));
        }

        private static void WriteString(BinaryWriter writer, string value)
        {
            WriteBytes(writer, Encoding.UTF8.GetBytes(value));
        }

        private static string ReadString(BinaryReader reader)
        {
            return Encoding.UTF8.GetString(ReadBytes(reader));
        }

        /// <summary>
        /// Reads a count, which cannot exceed the bytes left since every item takes one byte or more.
        /// </summary>
        private static int ReadCount(BinaryReader reader)
        {
            // For example, a count of 1000 with 20 bytes left, or any negative count, is refused
            // before anything is allocated.
            int count = reader.ReadInt32();
            if (count < 0 || count > reader.BaseStream.Length - reader.BaseStream.Position)
            {
                throw new EndOfStreamException();
            }
            return count;
        }

        /// <summary>
        /// Gets the generic arguments of the collection interface the type implements, or object.
        /// </summary>
        private static Type[] GetItemTypes(Type type, Type genericInterface, int count)
        {
            if (type.IsArray)
            {
                return new[] { type.GetElementType() };
            }

            // The first matching generic interface wins, so a type implementing IList<T> for two
            // different T uses whichever GetInterfaces lists first.
            Type found = type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == genericInterface);
            return found != null ? found.GetGenericArguments() : Enumerable.Repeat(typeof(object), count).ToArray();
        }

        private static SortedDictionary<string, MemberInfo> GetMembers(Type type)
        {
            // The lock covers both the lookup and the insert on the shared dictionary, so each
            // type's list is built once even when several threads ask.
            lock (_typeMembers)
            {
                SortedDictionary<string, MemberInfo> members;
                if (_typeMembers.TryGetValue(type, out members))
                {
                    return members;
                }

                // Ordinal comparison keeps the member order independent of culture, and the byte
                // layout relies on that order.
                members = new SortedDictionary<string, MemberInfo>(StringComparer.Ordinal);
                const BindingFlags flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.FlattenHierarchy;
                // Fields come before properties, so a field wins over a property of the same name.
                // Properties need a public getter, a public setter and no index parameters.
                IEnumerable<MemberInfo> candidates = type.GetFields(flags).Cast<MemberInfo>()
                    .Concat(type.GetProperties(flags).Where(p => p.GetGetMethod() != null && p.GetSetMethod() != null
                                                                 && p.GetIndexParameters().Length == 0));

                foreach (MemberInfo member in candidates)
                {
                    // With inherit false, an attribute placed only on an overridden base member is
                    // not seen, and only the first member found under a name is kept.
                    if (!member.IsDefined(typeof(IgnoreColumnAttribute), false)
                        && !member.IsDefined(typeof(ForeignKeyAttribute), false)
                        && !members.ContainsKey(member.Name))
                    {
                        members.Add(member.Name, member);
                    }
                }

                _typeMembers.Add(type, members);
                return members;
            }
        }

        private static Type GetMemberType(MemberInfo member)
        {
            FieldInfo field = member as FieldInfo;
            // GetMembers yields only fields and properties, so anything that is not a field is a
            // property.
            return field != null ? field.FieldType : ((PropertyInfo)member).PropertyType;
        }

        private static object GetValue(MemberInfo member, object instance)
        {
            FieldInfo field = member as FieldInfo;
            return field != null ? field.GetValue(instance) : ((PropertyInfo)member).GetValue(instance, null);
        }

        private static void SetValue(MemberInfo member, object instance, object value)
        {
            FieldInfo field = member as FieldInfo;
            if (field != null)
            {
                field.SetValue(instance, value);
            }
            else
            {
                ((PropertyInfo)member).SetValue(instance, value, null);
            }
        }
    }
}
