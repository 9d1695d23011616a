namespace Core.tree
{
    /// <summary>
    /// A segment's controller; its Info is a ControllerInfo.
    /// </summary>
    public class ControllerTreeNode : BaseTreeNode
    {
    }
}
