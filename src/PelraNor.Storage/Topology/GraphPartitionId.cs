namespace PelraNor.Topology;

/// <summary>Identity of a graph partition.</summary>
public readonly record struct GraphPartitionId(uint Value);
