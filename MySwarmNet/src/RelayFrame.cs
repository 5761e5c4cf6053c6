/*
 * Defines the relay wire format and its encoders and decoder. Every builder goes through Build,
 * which writes the little-endian length (type byte plus payload) and the type before the payload
 * is filled. TryDecode is the one parser and reports the frame size even for a partial frame, so
 * FrameReader knows how much to buffer. Room codes travel as RoomCode.Length single-byte
 * characters and are validated on both write and read.
 */
using System;

namespace MySwarm.Net
{
    //Trame: u16 longueur (type + charge utile), u8 type, octets. La longueur exclut les deux octets du préfixe.
    public static class RelayFrame
    {
        public const int HeaderSize = 2;
        public const int MaxLength = 32768;                    //Type + charge utile: au-delà, la trame est invalide
        /// <summary>
        /// MaxData plus one lead byte and the type byte is exactly MaxLength: 32766 + 1 + 1 =
        /// 32768, so RelayLink's size check also covers HostData frames.
        /// </summary>
        public const int MaxData = MaxLength - HeaderSize;

        public const byte Version = 1;
        public const int MaxGuests = 3;
        public const string Magic = "MSW1";

        public static byte[] Encode(FrameType type)
        {
            // Smallest frame: length 1, giving the bytes 01 00 type.
            return Build(type, 0);
        }

        public static byte[] Encode(FrameType type, byte value)
        {
            byte[] frame = Build(type, 1);
            frame[HeaderSize + 1] = value;
            return frame;
        }

        public static byte[] Encode(FrameType type, byte[] data, int offset, int count)
        {
            byte[] frame = Build(type, count);
            Buffer.BlockCopy(data, offset, frame, HeaderSize + 1, count);
            return frame;
        }

        //Un octet de pair placé en tête de la charge
        public static byte[] Encode(FrameType type, byte lead, byte[] data, int offset, int count)
        {
            byte[] frame = Build(type, count + 1);
            frame[HeaderSize + 1] = lead;
            Buffer.BlockCopy(data, offset, frame, HeaderSize + 2, count);
            return frame;
        }

        public static byte[] Hello(byte version)
        {
            // Payload is Magic then one version byte: length 6, eight bytes on the wire.
            byte[] frame = Build(FrameType.Hello, Magic.Length + 1);
            for (int i = 0; i < Magic.Length; i++) frame[HeaderSize + 1 + i] = (byte)Magic[i];
            frame[HeaderSize + 1 + Magic.Length] = version;
            return frame;
        }

        public static byte[] Host(string code, int maxGuests)
        {
            byte[] frame = Build(FrameType.Host, RoomCode.Length + 1);
            WriteCode(code, frame, HeaderSize + 1);
            // maxGuests is cut to its low byte.
            frame[HeaderSize + 1 + RoomCode.Length] = (byte)maxGuests;
            return frame;
        }

        public static byte[] Join(string code)
        {
            byte[] frame = Build(FrameType.Join, RoomCode.Length);
            WriteCode(code, frame, HeaderSize + 1);
            return frame;
        }

        public static byte[] Error(RelayError reason)
        {
            return Encode(FrameType.Error, (byte)reason);
        }

        //Cherche une trame complète au début du tampon.
        public static FrameStatus TryDecode(byte[] buffer, int offset, int count, out FrameType type, out int payloadOffset, out int payloadCount, out int size)
        {
            type = default(FrameType);
            payloadOffset = payloadCount = size = 0;

            // Checks run as bytes arrive: the length once two bytes are there, the type once three
            // are, the payload last.
            if (count < HeaderSize) return FrameStatus.Incomplete;

            int length = buffer[offset] | (buffer[offset + 1] << 8);
            // Zero length (no type byte) and anything above MaxLength are rejected before any
            // payload is awaited, so a bad prefix never makes the reader grow its buffer.
            if (length < 1 || length > MaxLength) return FrameStatus.Invalid;

            // size is set from here on even when Incomplete: bytes 05 00 with four buffered give
            // size 7, the amount FrameReader reserves.
            size = HeaderSize + length;
            if (count < HeaderSize + 1) return FrameStatus.Incomplete;

            byte raw = buffer[offset + HeaderSize];
            // Type bytes outside 1 to 15 are invalid.
            if (raw < 1 || raw > 15) return FrameStatus.Invalid;
            if (count < size) return FrameStatus.Incomplete;

            type = (FrameType)raw;
            payloadOffset = offset + HeaderSize + 1;
            payloadCount = length - 1;
            return FrameStatus.Ok;
        }

        public static bool ReadHello(byte[] buffer, int offset, int count, out byte version)
        {
            version = 0;
            // The payload must be exactly Magic plus a version byte; any other length is refused.
            if (count != Magic.Length + 1) return false;

            for (int i = 0; i < Magic.Length; i++)
                if (buffer[offset + i] != (byte)Magic[i]) return false;

            version = buffer[offset + Magic.Length];
            return true;
        }

        public static string ReadCode(byte[] buffer, int offset)
        {
            char[] chars = new char[RoomCode.Length];
            // Each byte becomes one char; an invalid result gives null instead of an exception.
            for (int i = 0; i < chars.Length; i++) chars[i] = (char)buffer[offset + i];

            string code = new string(chars);
            return RoomCode.IsValid(code) ? code : null;
        }

        public static void WriteCode(string code, byte[] buffer, int offset)
        {
            if (!RoomCode.IsValid(code)) throw new ArgumentException("Code de salon invalide", "code");
            for (int i = 0; i < RoomCode.Length; i++) buffer[offset + i] = (byte)code[i];
        }

        public static CloseReason ToCloseReason(RelayError error)
        {
            switch (error)
            {
                case RelayError.CodeTaken: return CloseReason.CodeTaken;
                case RelayError.NotFound: return CloseReason.NotFound;
                case RelayError.Full: return CloseReason.Full;
                case RelayError.Locked: return CloseReason.Locked;
                case RelayError.HostLeft: return CloseReason.HostLeft;
                case RelayError.Kicked: return CloseReason.Kicked;
                case RelayError.Version: return CloseReason.Version;
                case RelayError.ServerBusy: return CloseReason.ServerBusy;
                case RelayError.BadRequest: return CloseReason.BadRequest;
                // Any unrecognised error byte maps to Lost.
                default: return CloseReason.Lost;
            }
        }

        private static byte[] Build(FrameType type, int payloadCount)
        {
            int length = payloadCount + 1;
            // Checked before allocating; length here is the payload plus the type byte.
            if (payloadCount < 0 || length > MaxLength) throw new ArgumentOutOfRangeException("payloadCount", "Trame trop grande");

            byte[] frame = new byte[HeaderSize + length];
            frame[0] = (byte)length;
            frame[1] = (byte)(length >> 8);
            frame[HeaderSize] = (byte)type;
            return frame;
        }
    }
}
