/*
 * Holds the networking settings used by Matchmaker and parses a relay address typed by the user.
 */
using System.Net;

namespace MySwarm.Net
{
    public sealed class NetConfig
    {
        public string RelayAddress = "";
        public int RelayPort = 47777;
        public int LanTcpPort = 47777;
        public int LanUdpPort = 47778;
        public IPAddress LanBind = IPAddress.Any;

        public int MaxGuests = 3;
        public int RelayTimeoutMs = 3000;
        public int LanSearchMs = 1200;
        public string[] ExtraSearchTargets;

        public bool SetRelay(string text)
        {
            // Reset first: empty text returns true with no relay, and rejected text also leaves
            // the relay cleared.
            RelayAddress = "";
            RelayPort = 47777;

            text = (text ?? "").Trim();
            if (text.Length == 0) return true;

            string host = text;
            int port = 47777;
            int colon = text.LastIndexOf(':');

            // Brackets allow a host containing colons: "[x:y]:9000" gives host x:y and port 9000,
            // while end < 2 rejects "[]" and a missing "]".
            if (text.StartsWith("[", System.StringComparison.Ordinal))
            {
                int end = text.IndexOf(']');
                if (end < 2) return false;
                host = text.Substring(1, end - 1);
                if (end + 1 < text.Length && (text[end + 1] != ':' || !int.TryParse(text.Substring(end + 2), out port))) return false;
            }
            else if (colon >= 0 && colon == text.IndexOf(':'))
            {
                // Reached only when the text has exactly one colon, as in name:9000; text with
                // several colons and no brackets is taken whole as the host.
                host = text.Substring(0, colon);
                if (!int.TryParse(text.Substring(colon + 1), out port)) return false;
            }

            if (host.Length == 0 || port < 1 || port > 65535) return false;
            RelayAddress = host;
            RelayPort = port;
            return true;
        }
    }
}
