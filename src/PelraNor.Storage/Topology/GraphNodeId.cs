namespace PelraNor.Topology;

/// <summary>Identity of a graph cluster node (coordinator or remote leader).</summary>
public readonly record struct GraphNodeId(string Value);
