namespace Core.tree
{
    /// <summary>
    /// An output (relay) group across the system.
    /// </summary>
    public class OutputGroupTreeNode : BaseTreeNode
    {
    }
}
