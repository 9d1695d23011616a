using System;
using System.Linq;

namespace Core.tree
{
    /// <summary>
    /// A segment: one controller and the objects behind it, within a system.
    /// </summary>
    public class SegmentTreeNode : BaseTreeNode
    {
        /// <summary>
        /// The system the segment belongs to.
        /// </summary>
        public SystemTreeNode System
        {
            get
            {
                var node = Parent;
                while (node != null && !(node is SystemTreeNode))
                {
                    node = node.Parent;
                }
                return (SystemTreeNode)node;
            }
        }

        /// <summary>
        /// The Guid of the object with this ID in the segment, or Guid.Empty.
        /// </summary>
        public Guid GetGuidFromID(int id)
        {
            return Descendants().Where(node => node.Info?.ID == id).Select(node => node.Guid).FirstOrDefault();
        }
    }
}
