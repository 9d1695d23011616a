namespace Core.tree
{
    /// <summary>
    /// A system: the segments and the groups and areas that span them.
    /// </summary>
    public class SystemTreeNode : BaseTreeNode
    {
    }
}
