namespace Core.tree
{
    /// <summary>
    /// A partition of a LON segment.
    /// </summary>
    public class LonPartitionTreeNode : BaseTreeNode
    {
    }
}
