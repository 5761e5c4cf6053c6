namespace MySwarm.Sim
{
    /// <summary>Un élément du décor posé par MapLayout.</summary>
    public struct Obstacle
    {
        public float X, Y, Radius;
        /// <summary>Rotation, en degrés.</summary>
        public float Yaw;
        public ObstacleKind Kind;
        public byte Variant;
    }

    public enum ObstacleKind
    {
        Rocher, Lanterne, Bassin, Arbuste, Stele, Brasero, Jarre,
        // Les noms du décor de la présentation.
        Rock = Rocher, Lantern = Lanterne, Basin = Bassin, Pond = Bassin, Foliage = Arbuste,
        Tree = Arbuste, Brazier = Brasero, Pot = Jarre,
    }
}
