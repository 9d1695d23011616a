namespace Core.tree
{
    /// <summary>
    /// An access-control area across the system.
    /// </summary>
    public class AccessAreaTreeNode : BaseTreeNode
    {
    }
}
