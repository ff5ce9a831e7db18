/*
 * Category tree node. Id, ParentId and the other constructor values never change, while Parent and
 * Children are links that other code fills in; a new one has no Parent and an empty Children list.
 */
using System.Collections.Generic;

namespace Alvolia.Manager {
    public class Category {
        public Category(int id, string name, string toolTip, bool children, int parentId) {
            Id = id;
            Name = name;
            ToolTip = toolTip;
            HasChildren = children;
            ParentId = parentId;
        }

        public int Id { get; }
        public string Name { get; }
        public string ToolTip { get; }
        public bool HasChildren { get; }
        public int ParentId { get; }
        public Category Parent { get; set; }
        public List<Category> Children { get; } = new List<Category>();
    }
}
