// Stand-in for Unity (headless .NET build): not the engine. Screen size, display settings and blank screenshots.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    /// Values as Unity numbers them (the legacy settings keep them as integers).
    public enum FullScreenMode
    {
        ExclusiveFullScreen = 0,
        FullScreenWindow = 1,
        Windowed = 3,
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
    }

    /// <summary>Écran virtuel : 1920 x 1080 jusqu'à SetResolution ; les réglages sont gardés tels quels.</summary>
    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;

        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;

        /// The desktop's mode.
        public static Resolution currentResolution => new Resolution { width = 1920, height = 1080 };

        /// <summary>Modes courants d'un écran 1920 x 1080, du plus petit au plus grand.</summary>
        public static Resolution[] resolutions => new[]
        {
            new Resolution { width = 800, height = 600 },
            new Resolution { width = 1024, height = 768 },
            new Resolution { width = 1280, height = 720 },
            new Resolution { width = 1280, height = 800 },
            new Resolution { width = 1366, height = 768 },
            new Resolution { width = 1600, height = 900 },
            new Resolution { width = 1920, height = 1080 },
        };

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreenMode = fullscreenMode;
        }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    /// <summary>Captures d'écran : rien n'est rendu, le fichier est un PNG vide (noir) de la taille de l'écran.</summary>
    public static class ScreenCapture
    {
        /// Written at once (Unity writes it at the end of the frame).
        public static void CaptureScreenshot(string filename)
        {
            int w = Screen.width, h = Screen.height;
            // Chaque ligne : l'octet de filtre 0 puis w pixels RVB.
            var raw = new byte[(w * 3 + 1) * h];
            var pixels = new MemoryStream();
            using (var z = new ZLibStream(pixels, CompressionLevel.Optimal, leaveOpen: true)) z.Write(raw, 0, raw.Length);

            using var file = new FileStream(filename, FileMode.Create, FileAccess.Write);
            file.Write(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A });
            var header = new byte[13];
            BigEndian(header, 0, w);
            BigEndian(header, 4, h);
            header[8] = 8;   // bits par canal
            header[9] = 2;   // RVB
            Chunk(file, "IHDR", header);
            Chunk(file, "IDAT", pixels.ToArray());
            Chunk(file, "IEND", new byte[0]);
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8];
            BigEndian(head, 0, data.Length);
            for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            s.Write(head, 0, 8);
            s.Write(data, 0, data.Length);
            uint crc = Crc(0xFFFFFFFFu, head, 4, 4);
            crc = Crc(crc, data, 0, data.Length) ^ 0xFFFFFFFFu;
            var tail = new byte[4];
            BigEndian(tail, 0, (int)crc);
            s.Write(tail, 0, 4);
        }

        /// CRC-32 of PNG chunks (polynomial 0xEDB88320), bit by bit.
        static uint Crc(uint crc, byte[] data, int start, int count)
        {
            for (int i = start; i < start + count; i++)
            {
                crc ^= data[i];
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
            }
            return crc;
        }

        static void BigEndian(byte[] b, int at, int v)
        {
            b[at] = (byte)(v >> 24);
            b[at + 1] = (byte)(v >> 16);
            b[at + 2] = (byte)(v >> 8);
            b[at + 3] = (byte)v;
        }
    }
}
