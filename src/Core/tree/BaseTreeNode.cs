using System;
using System.Collections.Generic;
using System.Linq;

namespace Core.tree
{
    /// <summary>
    /// A node of the configuration tree: system, segment, controller, partitions, groups and areas.
    /// </summary>
    public class BaseTreeNode
    {
        private readonly List<BaseTreeNode> children = new List<BaseTreeNode>();

        public Guid Guid { get; } = Guid.NewGuid();

        /// <summary>
        /// A key the user gave the object; it may be empty.
        /// </summary>
        public string CustomKey { get; set; } = "";

        public BaseCustomInfo Info { get; set; }

        public BaseTreeNode Parent { get; private set; }

        public IEnumerable<BaseTreeNode> Children
        {
            get { return children; }
        }

        /// <summary>
        /// Adds child below this node and returns it.
        /// </summary>
        public TNode Add<TNode>(TNode child) where TNode : BaseTreeNode
        {
            child.Parent = this;
            children.Add(child);
            return child;
        }

        /// <summary>
        /// Every node below this one, depth first.
        /// </summary>
        public IEnumerable<BaseTreeNode> Descendants()
        {
            return children.SelectMany(child => new[] { child }.Concat(child.Descendants()));
        }

        /// <summary>
        /// The Guids of the TNode nodes below this one whose TInfo carries number.
        /// </summary>
        public IEnumerable<Guid> GetGuidFromNumber<TNode, TInfo>(int number) where TNode : BaseTreeNode where TInfo : BaseCustomInfo
        {
            return Descendants().Where(node => node is TNode && node.Info is TInfo && node.Info.Number == number).Select(node => node.Guid);
        }
    }
}
