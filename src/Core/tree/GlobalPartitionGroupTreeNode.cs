namespace Core.tree
{
    /// <summary>
    /// A partition group across the system.
    /// </summary>
    public class GlobalPartitionGroupTreeNode : BaseTreeNode
    {
    }
}
