/*
 * Places a dependency graph's nodes in layers for drawing. A node's layer is its breadth-first
 * depth from the nodes with no incoming edge. Layers become columns left to right or rows top to
 * bottom, nodes within a layer are ordered by label, and the result carries the overall width and
 * height.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorbeRex.Studio.Core.Queries;

public sealed record PlacedNode(DependencyNode Node, double X, double Y, int Layer);

public static class QueryDependencyLayout
{
    /// <summary>
    /// Size of each node box; gapX and gapY are added between boxes.
    /// </summary>
    public const double Width = 200;
    public const double Height = 58;

    public static (List<PlacedNode> Nodes, double Width, double Height) Place(
        QueryDependencyGraph g, DependencyDirection direction)
    {
        var downstream = g.Edges.GroupBy(e => e.From).ToDictionary(e => e.Key, e => e.Select(x => x.To).Distinct().ToHashSet());
        var upstream = g.Edges.GroupBy(e => e.To).ToDictionary(e => e.Key, e => e.Select(x => x.From).Distinct().ToHashSet());
        var roots = g.Nodes.Select(n => n.Id).Where(id => !upstream.ContainsKey(id)).Order().ToList();
        // When every node has an incoming edge, as in a pure cycle, all nodes start as roots at
        // depth 0.
        if (roots.Count == 0) roots = g.Nodes.Select(n => n.Id).Order().ToList();
        var layer = BreadthFirstDepth(roots, downstream);

        const double gapX = 60, gapY = 40;
        var placed = new List<PlacedNode>();
        double width = 0, height = 0;
        // Nodes never reached from a root fall into layer 0.
        foreach (var group in g.Nodes.GroupBy(n => layer.GetValueOrDefault(n.Id)).OrderBy(l => l.Key))
        {
            int index = 0;
            foreach (var node in group.OrderBy(n => n.Label, StringComparer.OrdinalIgnoreCase))
            {
                // Left to right, layer 2 and index 1 give x = 2 × 260 = 520 and y = 1 × 98 = 98.
                var (x, y) = direction == DependencyDirection.LeftToRight
                    ? (group.Key * (Width + gapX), index * (Height + gapY))
                    : (index * (Width + gapX), group.Key * (Height + gapY));
                placed.Add(new PlacedNode(node, x, y, group.Key));
                width = Math.Max(width, x + Width);
                height = Math.Max(height, y + Height);
                index++;
            }
        }
        return (placed, width, height);
    }

    static Dictionary<string, int> BreadthFirstDepth(List<string> roots, Dictionary<string, HashSet<string>> downstream)
    {
        var depth = new Dictionary<string, int>();
        var queue = new Queue<string>();
        foreach (var root in roots)
        {
            depth[root] = 0;
            queue.Enqueue(root);
        }
        while (queue.Count > 0)
        {
            var id = queue.Dequeue();
            if (!downstream.TryGetValue(id, out var next)) continue;
            foreach (var child in next)
                if (depth.GetValueOrDefault(child, -1) <= depth[id] && depth[id] < downstream.Count)
                {
                    depth[child] = depth[id] + 1;
                    queue.Enqueue(child);
                }
        }
        return depth;
    }
}
