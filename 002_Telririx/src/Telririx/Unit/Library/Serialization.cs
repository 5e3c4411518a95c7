using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace Telririx.Unit.Library
{
    /// <summary>
    /// Turns a struct into the raw bytes of its unmanaged layout and back, for fixed-size record
    /// files such as the meters. The layout (each field's offset and the total size) is the
    /// runtime's own, from Marshal.OffsetOf and Marshal.SizeOf, so a blob is exactly
    /// Marshal.SizeOf(type) bytes long. The bytes are written here rather than by
    /// Marshal.StructureToPtr, which refuses DateTime fields under Mono; a DateTime is stored
    /// as its 8-byte DateTime.ToBinary value, so it reads back with the same ticks and kind.
    /// Fields may be integers, floating point numbers, bool (4 bytes), enums, DateTime, nested
    /// structs, ByValArray arrays of those, and ByValTStr strings.
    /// </summary>
    public static class Serialization
    {
        private const BindingFlags InstanceFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        public static byte[] RawSerialize(object value)
        {
            Type type = value.GetType();
            byte[] bytes = new byte[Marshal.SizeOf(type)];
            WriteStruct(bytes, 0, type, value);
            return bytes;
        }

        /// <summary>
        /// Reads a blob of type starting at offset; throws when bytes are too short for it.
        /// </summary>
        public static object RawDeserialize(byte[] bytes, int offset, Type type)
        {
            if (offset < 0 || bytes.Length - offset < Marshal.SizeOf(type))
                throw new ArgumentException(String.Format("{0} bytes from offset {1} cannot hold a {2}", bytes.Length, offset, type.Name));

            return ReadStruct(bytes, offset, type);
        }

        private static void WriteStruct(byte[] bytes, int at, Type type, object value)
        {
            foreach (FieldInfo field in type.GetFields(InstanceFields))
            {
                int fieldAt = at + (int)Marshal.OffsetOf(type, field.Name);
                MarshalAsAttribute marshalAs = GetMarshalAs(field);
                object fieldValue = field.GetValue(value);

                if (marshalAs != null && marshalAs.Value == UnmanagedType.ByValArray)
                {
                    Type elementType = field.FieldType.GetElementType();
                    Array array = (Array)fieldValue;
                    // A null array is written as zeros; one of another length is refused, as the
                    // runtime's marshaller refuses it.
                    if (array != null && array.Length != marshalAs.SizeConst)
                        throw new ArgumentException(String.Format("{0} holds {1} items, expecting {2}", field.Name, array.Length, marshalAs.SizeConst));

                    for (int i = 0; array != null && i < array.Length; i++)
                    {
                        WriteValue(bytes, fieldAt + i * SizeOf(elementType), elementType, array.GetValue(i));
                    }
                }
                else if (marshalAs != null && marshalAs.Value == UnmanagedType.ByValTStr)
                {
                    WriteString(bytes, fieldAt, marshalAs.SizeConst, GetEncoding(type), (string)fieldValue);
                }
                else
                {
                    WriteValue(bytes, fieldAt, field.FieldType, fieldValue);
                }
            }
        }

        private static object ReadStruct(byte[] bytes, int at, Type type)
        {
            // Fields are set on the boxed copy, which is what is returned.
            object value = Activator.CreateInstance(type);

            foreach (FieldInfo field in type.GetFields(InstanceFields))
            {
                int fieldAt = at + (int)Marshal.OffsetOf(type, field.Name);
                MarshalAsAttribute marshalAs = GetMarshalAs(field);

                if (marshalAs != null && marshalAs.Value == UnmanagedType.ByValArray)
                {
                    Type elementType = field.FieldType.GetElementType();
                    Array array = Array.CreateInstance(elementType, marshalAs.SizeConst);
                    for (int i = 0; i < array.Length; i++)
                    {
                        array.SetValue(ReadValue(bytes, fieldAt + i * SizeOf(elementType), elementType), i);
                    }
                    field.SetValue(value, array);
                }
                else if (marshalAs != null && marshalAs.Value == UnmanagedType.ByValTStr)
                {
                    field.SetValue(value, ReadString(bytes, fieldAt, marshalAs.SizeConst, GetEncoding(type)));
                }
                else
                {
                    field.SetValue(value, ReadValue(bytes, fieldAt, field.FieldType));
                }
            }

            return value;
        }

        private static void WriteValue(byte[] bytes, int at, Type type, object value)
        {
            byte[] raw;
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean: raw = BitConverter.GetBytes((bool)value ? 1 : 0); break;
                case TypeCode.Byte: raw = new byte[] { Convert.ToByte(value) }; break;
                case TypeCode.SByte: raw = new byte[] { unchecked((byte)Convert.ToSByte(value)) }; break;
                case TypeCode.Int16: raw = BitConverter.GetBytes(Convert.ToInt16(value)); break;
                case TypeCode.UInt16: raw = BitConverter.GetBytes(Convert.ToUInt16(value)); break;
                case TypeCode.Int32: raw = BitConverter.GetBytes(Convert.ToInt32(value)); break;
                case TypeCode.UInt32: raw = BitConverter.GetBytes(Convert.ToUInt32(value)); break;
                case TypeCode.Int64: raw = BitConverter.GetBytes(Convert.ToInt64(value)); break;
                case TypeCode.UInt64: raw = BitConverter.GetBytes(Convert.ToUInt64(value)); break;
                case TypeCode.Single: raw = BitConverter.GetBytes((float)value); break;
                case TypeCode.Double: raw = BitConverter.GetBytes((double)value); break;
                case TypeCode.DateTime: raw = BitConverter.GetBytes(((DateTime)value).ToBinary()); break;
                default:
                    if (!IsStruct(type))
                        throw new NotSupportedException("Cannot serialize a field of type " + type.FullName);
                    WriteStruct(bytes, at, type, value);
                    return;
            }
            Buffer.BlockCopy(raw, 0, bytes, at, raw.Length);
        }

        private static object ReadValue(byte[] bytes, int at, Type type)
        {
            object value;
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean: value = BitConverter.ToInt32(bytes, at) != 0; break;
                case TypeCode.Byte: value = bytes[at]; break;
                case TypeCode.SByte: value = unchecked((sbyte)bytes[at]); break;
                case TypeCode.Int16: value = BitConverter.ToInt16(bytes, at); break;
                case TypeCode.UInt16: value = BitConverter.ToUInt16(bytes, at); break;
                case TypeCode.Int32: value = BitConverter.ToInt32(bytes, at); break;
                case TypeCode.UInt32: value = BitConverter.ToUInt32(bytes, at); break;
                case TypeCode.Int64: value = BitConverter.ToInt64(bytes, at); break;
                case TypeCode.UInt64: value = BitConverter.ToUInt64(bytes, at); break;
                case TypeCode.Single: value = BitConverter.ToSingle(bytes, at); break;
                case TypeCode.Double: value = BitConverter.ToDouble(bytes, at); break;
                case TypeCode.DateTime: return DateTime.FromBinary(BitConverter.ToInt64(bytes, at));
                default:
                    if (!IsStruct(type))
                        throw new NotSupportedException("Cannot deserialize a field of type " + type.FullName);
                    return ReadStruct(bytes, at, type);
            }
            return type.IsEnum ? Enum.ToObject(type, value) : value;
        }

        /// <summary>
        /// The string is cut to leave room for its terminating zero.
        /// </summary>
        private static void WriteString(byte[] bytes, int at, int sizeConst, Encoding encoding, string value)
        {
            int charSize = encoding.GetByteCount("\0");
            byte[] raw = encoding.GetBytes(value ?? string.Empty);
            Buffer.BlockCopy(raw, 0, bytes, at, Math.Min(raw.Length, (sizeConst - 1) * charSize));
        }

        private static string ReadString(byte[] bytes, int at, int sizeConst, Encoding encoding)
        {
            string value = encoding.GetString(bytes, at, sizeConst * encoding.GetByteCount("\0"));
            int end = value.IndexOf('\0');
            return (end < 0) ? value : value.Substring(0, end);
        }

        /// <summary>
        /// A Unicode struct keeps two bytes a character; otherwise the platform's ANSI encoding,
        /// as the runtime's marshaller uses.
        /// </summary>
        private static Encoding GetEncoding(Type type)
        {
            StructLayoutAttribute layout = type.StructLayoutAttribute;
            return (layout != null && layout.CharSet == CharSet.Unicode) ? Encoding.Unicode : Encoding.Default;
        }

        private static MarshalAsAttribute GetMarshalAs(FieldInfo field)
        {
            object[] attributes = field.GetCustomAttributes(typeof(MarshalAsAttribute), false);
            return (attributes.Length > 0) ? (MarshalAsAttribute)attributes[0] : null;
        }

        private static int SizeOf(Type type)
        {
            if (type.IsEnum) type = Enum.GetUnderlyingType(type);
            return (type == typeof(DateTime)) ? sizeof(long) : (type == typeof(bool)) ? sizeof(int) : Marshal.SizeOf(type);
        }

        private static bool IsStruct(Type type)
        {
            return type.IsValueType && !type.IsPrimitive && !type.IsEnum && type != typeof(decimal);
        }
    }
}
