using System;
using System.IO;
using System.Text;
using MySwarm.Core;
using MySwarm.Meta;
using MySwarm.Sim;
#nullable enable

namespace MySwarm.Net
{
    /// <summary>Types de message de la couche session. Le numéro est au premier
    /// octet de la charge utile du cadre <see cref="FrameType.HostData"/> ou
    /// <see cref="FrameType.PeerData"/>.</summary>
    public enum Msg : byte
    {
        // Client → hôte.
        Hello = 1,
        /// <summary>
        /// These values are the first payload byte and are read back by cast. Renumbering breaks
        /// exchange with peers using the old numbers, and unknown values are rejected by the
        /// default branches.
        /// </summary>
        Input = 2,
        Resync = 3,
        Profile = 4,

        // Hôte → clients.
        Welcome = 10,
        Refuse = 11,
        Lobby = 12,
        Start = 13,
        Steps = 14,
        Hash = 15,
        /// <summary>État complet, fragmenté : <c>I32</c> du pas de référence,
        /// <c>U16</c> index, <c>U16</c> total, puis les octets.</summary>
        State = 16,
    }

    /// <summary>
    /// Encode l'entrée d'un héros sur <see cref="Size"/> octets, de la même
    /// façon pour l'hôte et pour les invités.
    /// </summary>
    public static class InputCodec
    {
        /// <summary>Octets par frame d'entrée.</summary>
        public const int Size = 8;

        /// <summary>Résolution du pointeur de visée : 1/128 d'unité.</summary>
        private const float AimScale = 128f;

        /// <summary>
        /// Octets 0-1 : déplacement ; 2-5 : visée ; 6 : boutons et drapeaux ;
        /// 7 : choix dans les quatre bits bas, bannissement dans les quatre hauts.
        /// </summary>
        public static void Write(in InputFrame f, byte[] buffer, int offset)
        {
            // Movement axes are clamped to -1..1 and stored as -127..127, and NaN is sent as 0.
            // For example, 0.25 becomes 32 and reads back as 32/127, about 0.252.
            buffer[offset + 0] = (byte)Quantize(f.Move.X);
            buffer[offset + 1] = (byte)Quantize(f.Move.Y);
            // Aim is clamped to ±255 units, and times 128 this fits a short (±32640), written low
            // byte first. 1.3 becomes 166 and reads back as 1.296875.
            short aimX = Aim(f.AimPoint.X);
            short aimY = Aim(f.AimPoint.Y);
            buffer[offset + 2] = (byte)aimX;
            buffer[offset + 3] = (byte)(aimX >> 8);
            buffer[offset + 4] = (byte)aimY;
            buffer[offset + 5] = (byte)(aimY >> 8);
            // Only the four low bits of the button set survive, and the flags take bits 4 to 6.
            int buttons = (int)f.Pressed & 0x0F;   // quatre bits
            if (f.Reroll) buttons |= 0x10;
            if (f.Revive) buttons |= 0x20;
            if (f.Left) buttons |= 0x40;
            buffer[offset + 6] = (byte)buttons;
            // Pick and Banish share one byte, so values above 15 are sent as 15.
            buffer[offset + 7] = (byte)(Math.Min(f.Pick, (byte)15) | (Math.Min(f.Banish, (byte)15) << 4));
        }

        /// <summary>Relit ce que <see cref="Write"/> a posé à cet endroit.</summary>
        public static InputFrame Read(byte[] buffer, int offset)
        {
            InputFrame f = default;
            // Casting through sbyte and short restores the sign that Write stored.
            f.Move = new Vec2((sbyte)buffer[offset + 0] / 127f, (sbyte)buffer[offset + 1] / 127f);
            f.AimPoint = new Vec2((short)(buffer[offset + 2] | (buffer[offset + 3] << 8)) / AimScale,
                                  (short)(buffer[offset + 4] | (buffer[offset + 5] << 8)) / AimScale);
            int buttons = buffer[offset + 6];
            f.Pressed = (Buttons)(buttons & 0x0F);
            f.Reroll = (buttons & 0x10) != 0;
            f.Revive = (buttons & 0x20) != 0;
            f.Left = (buttons & 0x40) != 0;
            f.Pick = (byte)(buffer[offset + 7] & 0x0F);
            f.Banish = (byte)(buffer[offset + 7] >> 4);
            return f;
        }

        /// <summary>L'entrée telle qu'elle sera relue de l'autre côté du fil.
        /// L'hôte simule avec cette forme quantifiée, jamais avec l'originale
        /// exacte, pour que tous jouent la même entrée.</summary>
        public static InputFrame RoundTrip(in InputFrame f)
        {
            var b = new byte[Size];
            Write(f, b, 0);
            return Read(b, 0);
        }

        private static sbyte Quantize(float v)
            => float.IsNaN(v) ? (sbyte)0 : (sbyte)Math.Round(Math.Max(-1f, Math.Min(1f, v)) * 127f);

        private static short Aim(float v)
            => float.IsNaN(v) ? (short)0
                : (short)Math.Round(Math.Max(-255f, Math.Min(255f, v)) * AimScale);
    }

    /// <summary>Écrit un message : l'octet de type, puis les champs dans
    /// l'ordre des appels.</summary>
    sealed class MsgWriter
    {
        private readonly MemoryStream stream = new MemoryStream(64);
        private readonly BinaryWriter writer;

        public MsgWriter(Msg type)
        {
            writer = new BinaryWriter(stream, Encoding.UTF8);
            // The type byte comes first so MsgReader can read Type in its constructor.
            writer.Write((byte)type);
        }

        /// <summary>
        /// U8 and U16 keep only the low 8 or 16 bits, and BinaryWriter stores multi-byte fields
        /// little-endian.
        /// </summary>
        public MsgWriter U8(int v) { writer.Write((byte)v); return this; }
        public MsgWriter U16(int v) { writer.Write((ushort)v); return this; }
        public MsgWriter U32(uint v) { writer.Write(v); return this; }
        public MsgWriter I32(int v) { writer.Write(v); return this; }
        public MsgWriter F32(float v) { writer.Write(v); return this; }
        /// <summary>
        /// Null is written as an empty string. Strings carry BinaryWriter's length prefix, which
        /// ReadString expects.
        /// </summary>
        public MsgWriter Text(string v) { writer.Write(v ?? ""); return this; }
        public MsgWriter Bytes(byte[] v, int offset, int count) { writer.Write(v, offset, count); return this; }

        /// <summary>
        /// One count byte, then each rank clamped to 0..255 in one byte.
        /// </summary>
        public MsgWriter Ranks(int[] ranks)
        {
            writer.Write((byte)ranks.Length);
            for (int i = 0; i < ranks.Length; i++) writer.Write((byte)Math.Max(0, Math.Min(255, ranks[i])));
            return this;
        }

        public byte[] ToArray()
        {
            writer.Flush();
            return stream.ToArray();
        }
    }

    /// <summary>Lit un <see cref="MsgWriter"/>. Toute lecture hors du tampon
    /// soulève <see cref="EndOfStreamException"/> — mappé en fermeture côté
    /// appelant, jamais de plantage du jeu.</summary>
    sealed class MsgReader
    {
        private readonly BinaryReader reader;
        public readonly Msg Type;

        public MsgReader(byte[] data)
        {
            reader = new BinaryReader(new MemoryStream(data), Encoding.UTF8);
            Type = (Msg)reader.ReadByte();
        }

        public int U8() => reader.ReadByte();
        public int U16() => reader.ReadUInt16();
        public uint U32() => reader.ReadUInt32();
        public int I32() => reader.ReadInt32();
        public float F32() => reader.ReadSingle();
        public string Text() => reader.ReadString();
        public byte[] Bytes(int count)
        {
            var b = reader.ReadBytes(count);
            // ReadBytes returns a shorter array at end of stream instead of throwing, so the
            // length is checked here.
            if (b.Length != count) throw new EndOfStreamException();
            return b;
        }
        /// <summary>
        /// Everything after the current position, possibly nothing.
        /// </summary>
        public byte[] Rest() => reader.ReadBytes((int)(reader.BaseStream.Length - reader.BaseStream.Position));

        public int[] Ranks()
        {
            int n = U8();
            var ranks = new int[n];
            for (int i = 0; i < n; i++) ranks[i] = U8();
            return ranks;
        }
    }
}
