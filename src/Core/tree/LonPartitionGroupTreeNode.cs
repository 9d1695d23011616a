namespace Core.tree
{
    /// <summary>
    /// A partition group kept by a LON segment itself.
    /// </summary>
    public class LonPartitionGroupTreeNode : BaseTreeNode
    {
    }
}
