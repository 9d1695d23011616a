namespace Agent.Core {
    /// <summary>
    /// Определяет метаданные агента.
    /// </summary>
    public interface IAgentMetadata {

        /// <summary>
        /// Agent metadata; the plugin Guid is kept as a string, not a Guid.
        /// </summary>
        string Description { get; }
        string PluginGuid { get; }
    }
}
