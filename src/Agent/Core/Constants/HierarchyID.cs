namespace Agent.Core.Constants {

    /// <summary>
    /// Идентификаторы иерархий связей между объектами.
    /// </summary>
    public static class HierarchyID {

        /// <summary>Иерархия физического подключения.</summary>
        public const string Physical = "Physical";
        /// <summary>Иерархия разделов.</summary>
        public const string Division = "Division";
        /// <summary>Иерархия реле.</summary>
        public const string Relays = "Relays";
        /// <summary>Иерархия зоны доступа.</summary>
        public const string AccessArea = "AccessArea";
    }
}
