namespace MySwarm.Net
{
    //Bornes du relais: chaque compte y est plafonné
    public sealed class RelayLimits
    {
        public int MaxRooms = 200;
        public int MaxConnections = 1000;
        public int MaxConnectionsPerAddress = 8;

        public int HandshakeTimeoutMs = 5000;     //Temps max avant la première trame
        /// <summary>
        /// Six missed five-second pings before the cutoff.
        /// </summary>
        public int IdleTimeoutMs = 30000;          //Silence (le client envoie un Ping toutes les 5 s)

        /// <summary>
        /// 256 KiB per second, with bursts up to 1 MiB.
        /// </summary>
        public int BytesPerSecond = 262144;
        public int BurstBytes = 1048576;

        public int SendTimeoutMs = 5000;
        public int SendQueueBytes = 4194304;
        public int CloseLingerMs = 1000;
    }
}
