// Stand-in for the OPC UA SDK address-space node classes (Node, ObjectNode, VariableNode, ReferenceNode) and the TypeManager
// that answers reference subtype questions. 014's ValueDataSource derives from Node.
using System;
using System.Collections.Generic;

namespace NormeTra.UaBase
{
    public enum NodeClass { Unspecified = 0, Object = 1, Variable = 2, ObjectType = 8, VariableType = 16, ReferenceType = 32, DataType = 64 }

    public class ReferenceNode
    {
        public NodeId ReferenceTypeId { get; set; }
        public bool IsInverse { get; set; }
        public ExpandedNodeId TargetId { get; set; }
    }

    public class Node
    {
        public NodeId NodeId { get; set; }
        public NodeClass NodeClass { get; set; }
        public QualifiedName BrowseName { get; set; }
        public LocalizedText DisplayName { get; set; }
        public object UserData { get; set; }

        public IList<ReferenceNode> References { get { return m_references; } }

        public void AddReference(NodeId referenceTypeId, bool isInverse, ExpandedNodeId targetId)
        {
            lock (m_references) { m_references.Add(new ReferenceNode { ReferenceTypeId = referenceTypeId, IsInverse = isInverse, TargetId = targetId }); }
        }

        // the references of a type (or, with includeSubtypes, of its subtypes) in one direction.
        public IList<ReferenceNode> FindReferences(NodeId referenceTypeId, bool isInverse, bool includeSubtypes, TypeManager typeManager)
        {
            List<ReferenceNode> result = new List<ReferenceNode>();
            lock (m_references)
            {
                foreach (ReferenceNode reference in m_references)
                {
                    if (reference.IsInverse != isInverse) continue;
                    if (reference.ReferenceTypeId == referenceTypeId || (includeSubtypes && typeManager != null && typeManager.IsTypeOf(reference.ReferenceTypeId, referenceTypeId)))
                    {
                        result.Add(reference);
                    }
                }
            }
            return result;
        }

        public void RemoveReference(NodeId referenceTypeId, bool isInverse, ExpandedNodeId targetId)
        {
            lock (m_references)
            {
                m_references.RemoveAll(r => r.ReferenceTypeId == referenceTypeId && r.IsInverse == isInverse && Object.Equals(r.TargetId, targetId));
            }
        }

        private List<ReferenceNode> m_references = new List<ReferenceNode>();
    }

    public class ObjectNode : Node
    {
        public ObjectNode() { NodeClass = NodeClass.Object; }
        public NodeId TypeDefinitionId { get; set; }
    }

    public class VariableNode : Node
    {
        public VariableNode() { NodeClass = NodeClass.Variable; AccessLevel = 1; ValueRank = ValueRanks.Scalar; }
        public NodeId DataType { get; set; }
        public int ValueRank { get; set; }
        public byte AccessLevel { get; set; }
        public DataValue Value { get; set; }
    }

    // knows the subtypes of the standard reference types.
    public class TypeManager
    {
        /// <summary>
        /// Only these hierarchical reference types are known. Any other type, such as
        /// HasTypeDefinition, matches only itself and never counts as a subtype of References,
        /// whereas the OPC UA standard's hierarchy places every reference type under References.
        /// </summary>
        private readonly Dictionary<NodeId, NodeId> m_superTypes = new Dictionary<NodeId, NodeId>
        {
            { ReferenceTypeIds.HierarchicalReferences, ReferenceTypeIds.References },
            { ReferenceTypeIds.HasChild, ReferenceTypeIds.HierarchicalReferences },
            { ReferenceTypeIds.Organizes, ReferenceTypeIds.HierarchicalReferences },
            { ReferenceTypeIds.Aggregates, ReferenceTypeIds.HasChild },
            { ReferenceTypeIds.HasSubtype, ReferenceTypeIds.HasChild },
            { ReferenceTypeIds.HasComponent, ReferenceTypeIds.Aggregates },
            { ReferenceTypeIds.HasProperty, ReferenceTypeIds.Aggregates },
        };

        public bool IsTypeOf(NodeId subType, NodeId superType)
        {
            for (NodeId current = subType; current != null; )
            {
                if (current == superType) return true;
                if (!m_superTypes.TryGetValue(current, out current)) return false;
            }
            return false;
        }
    }
}
