/*
 * Carries frame requests and responses as BER. BERRequest and BERResponse each build a list of
 * numbered fields and pass it to BEREncoding.Encode, which wraps them in one SEQUENCE. Their
 * Deserialize methods go back through BEREncoding.Decode, which returns the fields keyed by
 * number. Field 0 is the request id, 1 the request code or message type, 2 and 3 the sample format
 * and data, and 4 and 5 the return value and failure reason. Strings travel as ASCII and enums as
 * minimal two's-complement integers.
 */
using System.Collections.Generic;
using System.Text;
using Peltevel.Gov.OBBERIA.EC.Entities;

namespace Peltevel.Gov.OBBERIA.EC.Messages
{
    /// <summary>
    /// Sent as its integer value (CurrentFrame 0, NextFrame 1), so reordering the members changes
    /// what goes on the wire.
    /// </summary>
    public enum BERRequestCode
    {
        CurrentFrame,
        NextFrame
    }

    /// <summary>
    /// VideoFrame travels as the integer 0 in field 1 of a response.
    /// </summary>
    public enum BERMessageType
    {
        VideoFrame
    }

    /// <summary>
    /// Asks a video or sample server for a frame: NextFrame for the live image, CurrentFrame for
    /// the captured sample.
    /// </summary>
    public class BERRequest
    {
        public string RequestId { get; set; }

        public BERRequestCode RequestCode { get; set; }

        /// <summary>
        /// A null RequestId goes out as an empty field and so comes back as "" rather than null.
        /// For example, RequestId "A" with NextFrame encodes as 30 06 80 01 41 81 01 01.
        /// </summary>
        public byte[] Serialize()
        {
            var content = new List<BEREncoding.Field>
            {
                new BEREncoding.Field(0, Encoding.ASCII.GetBytes(RequestId ?? string.Empty)),
                new BEREncoding.Field(1, BEREncoding.EncodeInteger((int)RequestCode))
            };
            return BEREncoding.Encode(content);
        }

        /// <summary>
        /// Fields 0 and 1 must both be present, and any others are ignored. On false the properties
        /// keep their earlier values, because the method returns before assigning anything.
        /// </summary>
        public bool Deserialize(byte[] message)
        {
            var fields = BEREncoding.Decode(message);
            if (fields == null || !fields.ContainsKey(0) || !fields.ContainsKey(1))
            {
                return false;
            }
            RequestId = Encoding.ASCII.GetString(fields[0]);
            RequestCode = (BERRequestCode)BEREncoding.DecodeInteger(fields[1]);
            return true;
        }
    }

    public class BERBiometricSample
    {
        public string Format { get; set; }

        public byte[] Data { get; set; }
    }

    public class BERReturn
    {
        public ReturnValueCode ReturnValue { get; set; }

        public FailureReasonCode FailureReason { get; set; }
    }

    /// <summary>
    /// A frame or sample with its return codes, under the request's RequestId.
    /// </summary>
    public class BERResponse
    {
        public string RequestId { get; set; }

        public BERMessageType MessageType { get; set; }

        public BERBiometricSample BiometricSample { get; set; }

        public BERReturn Return { get; set; }

        /// <summary>
        /// A missing sample, format, data or return leaves its fields out.
        /// </summary>
        public byte[] Serialize()
        {
            var content = new List<BEREncoding.Field>
            {
                new BEREncoding.Field(0, Encoding.ASCII.GetBytes(RequestId ?? string.Empty)),
                new BEREncoding.Field(1, BEREncoding.EncodeInteger((int)MessageType))
            };
            // Format and Data are optional each on their own, so a sample may carry only one of
            // fields 2 and 3.
            if (BiometricSample != null && BiometricSample.Format != null)
            {
                content.Add(new BEREncoding.Field(2, Encoding.ASCII.GetBytes(BiometricSample.Format)));
            }
            if (BiometricSample != null && BiometricSample.Data != null)
            {
                content.Add(new BEREncoding.Field(3, BiometricSample.Data));
            }
            // The return value and failure reason are always written together, as fields 4 and 5.
            if (Return != null)
            {
                content.Add(new BEREncoding.Field(4, BEREncoding.EncodeInteger((int)Return.ReturnValue)));
                content.Add(new BEREncoding.Field(5, BEREncoding.EncodeInteger((int)Return.FailureReason)));
            }
            return BEREncoding.Encode(content);
        }

        /// <summary>
        /// False when the bytes are not one whole response.
        /// </summary>
        public bool Deserialize(byte[] message)
        {
            var fields = BEREncoding.Decode(message);
            if (fields == null || !fields.ContainsKey(0) || !fields.ContainsKey(1))
            {
                return false;
            }
            RequestId = Encoding.ASCII.GetString(fields[0]);
            MessageType = (BERMessageType)BEREncoding.DecodeInteger(fields[1]);
            // Cleared first so that a reused instance keeps no sample from an earlier message.
            BiometricSample = null;
            // Either field alone creates the sample, and the missing part stays null.
            if (fields.ContainsKey(2) || fields.ContainsKey(3))
            {
                BiometricSample = new BERBiometricSample();
                BiometricSample.Format = fields.ContainsKey(2) ? Encoding.ASCII.GetString(fields[2]) : null;
                BiometricSample.Data = fields.ContainsKey(3) ? fields[3] : null;
            }
            Return = null;
            // The return needs both 4 and 5; if only one of them arrives, it is dropped and Return
            // stays null.
            if (fields.ContainsKey(4) && fields.ContainsKey(5))
            {
                Return = new BERReturn();
                Return.ReturnValue = (ReturnValueCode)BEREncoding.DecodeInteger(fields[4]);
                Return.FailureReason = (FailureReasonCode)BEREncoding.DecodeInteger(fields[5]);
            }
            return true;
        }
    }

    /// <summary>
    /// A BER message is one SEQUENCE (tag 0x30) of primitive context-tagged fields [0] to [5].
    /// Lengths of 128 and more take the long form, as BERSocketReader frames them.
    /// </summary>
    internal static class BEREncoding
    {
        /// <summary>
        /// This is the universal constructed SEQUENCE tag that must open every message.
        /// </summary>
        private const byte SequenceTag = 0x30;
        /// <summary>
        /// Context-specific class and primitive form; the field number is ORed into the low five
        /// bits.
        /// </summary>
        private const byte ContextTag = 0x80;

        internal struct Field
        {
            internal readonly int Number;
            internal readonly byte[] Value;

            internal Field(int number, byte[] value)
            {
                Number = number;
                Value = value;
            }
        }

        /// <summary>
        /// Each field is written as tag, length and value in list order, and the whole is then
        /// prefixed with 0x30 and the total content length. Duplicate numbers are written twice,
        /// and Decode keeps the last one.
        /// </summary>
        internal static byte[] Encode(List<Field> fields)
        {
            var content = new List<byte>();
            foreach (var field in fields)
            {
                content.Add((byte)(ContextTag | field.Number));
                WriteLength(content, field.Value.Length);
                content.AddRange(field.Value);
            }
            var message = new List<byte> { SequenceTag };
            WriteLength(message, content.Count);
            message.AddRange(content);
            return message.ToArray();
        }

        /// <summary>
        /// The fields by number; null when the bytes are not one whole SEQUENCE of fields.
        /// </summary>
        internal static Dictionary<int, byte[]> Decode(byte[] message)
        {
            int position = 0;
            int length;
            // The SEQUENCE length must end exactly at the end of the array, so trailing or short
            // bytes reject the whole message.
            if (message == null || message.Length < 2 || message[position++] != SequenceTag
                || !ReadLength(message, ref position, out length) || position + length != message.Length)
            {
                return null;
            }
            var fields = new Dictionary<int, byte[]>();
            // An empty SEQUENCE (30 00) yields an empty dictionary, not null; callers then reject
            // it because field 0 is missing.
            while (position < message.Length)
            {
                byte tag = message[position++];
                // Masking with 0xE0 requires the context-specific class in primitive form, so a
                // universal, application or constructed tag rejects the message.
                if ((tag & 0xE0) != ContextTag || !ReadLength(message, ref position, out length)
                    || position + length > message.Length)
                {
                    return null;
                }
                var value = new byte[length];
                System.Array.Copy(message, position, value, 0, length);
                // The field number is the low five bits of the tag, and a repeated number
                // overwrites the earlier value.
                fields[tag & 0x1F] = value;
                position += length;
            }
            return fields;
        }

        /// <summary>
        /// Writes big-endian two's complement in the fewest bytes. The loop prepends the low byte
        /// and shifts arithmetically until the rest is only sign extension of the leading byte. For
        /// 128 it first inserts 80, whose top bit would read as negative, so it goes on to insert
        /// 00 and gives 00 80; -1 gives FF.
        /// </summary>
        internal static byte[] EncodeInteger(int value)
        {
            var bytes = new List<byte>();
            do
            {
                bytes.Insert(0, (byte)value);
                value >>= 8;
            }
            while (!(value == 0 && bytes[0] < 0x80) && !(value == -1 && bytes[0] >= 0x80));
            return bytes.ToArray();
        }

        /// <summary>
        /// Starting at -1 when the top bit is set keeps the sign through the shifts. For FF 7F the
        /// value goes -1, then -1, then -129. An empty array gives 0.
        /// </summary>
        internal static int DecodeInteger(byte[] bytes)
        {
            int value = bytes.Length > 0 && bytes[0] >= 0x80 ? -1 : 0;
            foreach (byte b in bytes)
            {
                value = (value << 8) | b;
            }
            return value;
        }

        /// <summary>
        /// Lengths below 128 use the short form. Larger ones use 0x80 ORed with the byte count,
        /// followed by the length in big-endian bytes, so 300 becomes 82 01 2C.
        /// </summary>
        private static void WriteLength(List<byte> buffer, int length)
        {
            if (length < 128)
            {
                buffer.Add((byte)length);
                return;
            }
            var bytes = new List<byte>();
            for (int rest = length; rest > 0; rest >>= 8)
            {
                bytes.Insert(0, (byte)rest);
            }
            buffer.Add((byte)(0x80 | bytes.Count));
            buffer.AddRange(bytes);
        }

        /// <summary>
        /// Advances position past the length bytes. A first byte of 0x80 (count 0) is refused, as
        /// are more than four length bytes or bytes running past the array.
        /// </summary>
        private static bool ReadLength(byte[] message, ref int position, out int length)
        {
            length = 0;
            if (position >= message.Length)
            {
                return false;
            }
            byte first = message[position++];
            if (first < 0x80)
            {
                length = first;
                return true;
            }
            int count = first & 0x7F;
            if (count == 0 || count > 4 || position + count > message.Length)
            {
                return false;
            }
            for (int i = 0; i < count; i++)
            {
                length = (length << 8) | message[position++];
            }
            // A four-byte length with its top bit set shifts to a negative int and is refused
            // here.
            return length >= 0;
        }
    }
}
