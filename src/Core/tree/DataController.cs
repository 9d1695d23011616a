using System;
using System.Collections.Generic;
using System.Linq;

namespace Core.tree
{
    /// <summary>
    /// The configuration the program runs with: its systems and everything below them. The
    /// program's start fills it. The sender arguments name the caller and change nothing.
    /// </summary>
    public class DataController
    {
        private readonly List<SystemTreeNode> systems = new List<SystemTreeNode>();

        public void AddSystem(SystemTreeNode system)
        {
            lock (systems)
            {
                systems.Add(system);
            }
        }

        /// <summary>
        /// The node with this Guid, or null.
        /// </summary>
        public BaseTreeNode GetNode(object sender, Guid guid)
        {
            return AllNodes().FirstOrDefault(node => node.Guid == guid);
        }

        public IEnumerable<BaseTreeNode> GetSegments(object sender)
        {
            return AllNodes().OfType<SegmentTreeNode>().ToArray();
        }

        /// <summary>
        /// The controller node of the segment with this Guid, or null.
        /// </summary>
        public BaseTreeNode GetSegmentControllerNode(object sender, Guid segmentGuid)
        {
            return (GetNode(sender, segmentGuid) as SegmentTreeNode)?.Children.OfType<ControllerTreeNode>().FirstOrDefault();
        }

        private IEnumerable<BaseTreeNode> AllNodes()
        {
            SystemTreeNode[] snapshot;
            lock (systems)
            {
                snapshot = systems.ToArray();
            }
            return snapshot.SelectMany(system => new BaseTreeNode[] { system }.Concat(system.Descendants()));
        }
    }
}
