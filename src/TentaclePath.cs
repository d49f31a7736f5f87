/*
 * Plans movement over the level's graph of path points, which is read from LevelGenerator.Instance
 * on every call. Build and Route run breadth-first searches over ConnectedPoints and turn parent
 * chains into position lists. FarPoint picks a spot away from the players. Visible and Passable
 * test segments against the Default layer, while Ahead, Length and Sample walk the resulting
 * polylines. Every point taken from the graph is lifted by the shared BodyHeight offset.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FogMod;

internal static class TentaclePath
{
    /// <summary>
    /// Finds the path point nearest `from` and records each point's hop depth from it by
    /// breadth-first search. It picks a random point at the target depth and follows parents back
    /// to the start, so the reversed list runs start to target. It returns null when there are no
    /// points or when the start is in the start room or a truck.
    /// </summary>
    internal static List<Vector3> Build(Vector3 from)
    {
        var points = LevelGenerator.Instance != null ? LevelGenerator.Instance.LevelPathPoints : null;
        if (points == null || points.Count == 0)
        {
            return null;
        }

        LevelPoint start = null;
        float startDistance = float.MaxValue;
        foreach (var point in points)
        {
            if (point == null)
            {
                continue;
            }
            var distance = Vector3.Distance(point.transform.position, from);
            if (distance < startDistance)
            {
                startDistance = distance;
                start = point;
            }
        }
        if (start == null || start.inStartRoom || start.Truck)
        {
            return null;
        }

        var depth = new Dictionary<LevelPoint, int> { [start] = 0 };
        var parent = new Dictionary<LevelPoint, LevelPoint>();
        var queue = new Queue<LevelPoint>();
        queue.Enqueue(start);
        var maxDepth = 0;
        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            foreach (var next in current.ConnectedPoints)
            {
                if (next == null || depth.ContainsKey(next))
                {
                    continue;
                }
                depth[next] = depth[current] + 1;
                parent[next] = current;
                maxDepth = Mathf.Max(maxDepth, depth[next]);
                queue.Enqueue(next);
            }
        }

        // Example: maxDepth 10 gives 5, and maxDepth 4 gives 3. If the graph is shallower than 3
        // hops, no point has that depth, so candidates stay empty and the method returns null.
        var targetDepth = Mathf.Max(3, maxDepth / 2);
        var candidates = new List<LevelPoint>();
        foreach (var entry in depth)
        {
            if (entry.Value == targetDepth && !entry.Key.inStartRoom)
            {
                candidates.Add(entry.Key);
            }
        }
        if (candidates.Count == 0)
        {
            return null;
        }

        var target = candidates[Random.Range(0, candidates.Count)];
        var path = new List<Vector3>();
        while (target != null)
        {
            path.Add(target.transform.position + BodyHeight);
            // The start point has no parent entry, so TryGetValue sets target to null there and
            // ends the loop.
            parent.TryGetValue(target, out target);
        }
        path.Reverse();
        return path.Count >= 3 ? path : null;
    }

    /// <summary>
    /// Measures, for each point outside the start room and trucks, the distance to its nearest
    /// player. It returns a random point at least minDistance away, otherwise the point whose
    /// nearest player is farthest. Example: with minDistance 10 and nearest distances of 4 and 7,
    /// no point qualifies and the 7 one is chosen.
    /// </summary>
    internal static Vector3? FarPoint(List<Vector3> players, float minDistance)
    {
        var points = LevelGenerator.Instance != null ? LevelGenerator.Instance.LevelPathPoints : null;
        if (points == null || players.Count == 0)
        {
            return null;
        }

        var far = new List<LevelPoint>();
        LevelPoint farthest = null;
        var farthestDistance = -1f;
        foreach (var point in points)
        {
            if (point == null || point.inStartRoom || point.Truck)
            {
                continue;
            }
            var nearest = float.MaxValue;
            foreach (var player in players)
            {
                nearest = Mathf.Min(nearest, Vector3.Distance(point.transform.position, player));
            }
            if (nearest >= minDistance)
            {
                far.Add(point);
            }
            if (nearest > farthestDistance)
            {
                farthestDistance = nearest;
                farthest = point;
            }
        }

        var chosen = far.Count > 0 ? far[Random.Range(0, far.Count)] : farthest;
        return chosen != null ? chosen.transform.position + BodyHeight : (Vector3?)null;
    }

    internal static readonly int WallMask = LayerMask.GetMask("Default");
    internal static readonly int DoorMask = LayerMask.GetMask("PhysGrabObjectHinge");
    internal static readonly int SmashMask = LayerMask.GetMask("PhysGrabObjectHinge", "PhysGrabObject");

    /// <summary>
    /// True when no non-trigger collider on the Default layer crosses the segment.
    /// </summary>
    internal static bool Visible(Vector3 a, Vector3 b) =>
        !Physics.Linecast(a, b, WallMask, QueryTriggerInteraction.Ignore);

    /// <summary>
    /// Sweeps a sphere of the given radius from a to b. Segments under 0.001 count as passable
    /// without a cast, which also avoids normalising a near-zero delta.
    /// </summary>
    internal static bool Passable(Vector3 a, Vector3 b, float radius)
    {
        var delta = b - a;
        var length = delta.magnitude;
        if (length < 0.001f)
        {
            return true;
        }
        return !Physics.SphereCast(
            a, radius, delta / length, out _, length, WallMask, QueryTriggerInteraction.Ignore);
    }

    /// <summary>
    /// Added to every graph point position these methods return or test against.
    /// </summary>
    private static readonly Vector3 BodyHeight = Vector3.up * 0.8f;

    /// <summary>
    /// The start prefers a point within 20 units that a 0.15 sphere can reach, and otherwise falls
    /// back to the plain nearest point. The route always ends with `to` itself. With no graph, or
    /// when the goal is unreachable, it is just [to].
    /// </summary>
    internal static List<Vector3> Route(Vector3 from, Vector3 to)
    {
        var start = NearestPassable(from) ?? Nearest(from);
        var goal = Nearest(to);
        var route = new List<Vector3>();
        if (start == null || goal == null)
        {
            route.Add(to);
            return route;
        }
        var parent = new Dictionary<LevelPoint, LevelPoint> { [start] = null };
        var queue = new Queue<LevelPoint>();
        queue.Enqueue(start);
        // Stops expanding as soon as the goal has been given a parent. The start's null parent
        // later ends the backtrack.
        while (queue.Count > 0 && !parent.ContainsKey(goal))
        {
            var current = queue.Dequeue();
            foreach (var next in current.ConnectedPoints)
            {
                if (next == null || parent.ContainsKey(next)) continue;
                parent[next] = current;
                queue.Enqueue(next);
            }
        }
        if (parent.ContainsKey(goal))
        {
            LevelPoint walk = goal;
            while (walk != null)
            {
                route.Add(walk.transform.position + BodyHeight);
                walk = parent[walk];
            }
            route.Reverse();
        }
        route.Add(to);
        return route;
    }

    private static LevelPoint NearestPassable(Vector3 position)
    {
        var points = LevelGenerator.Instance != null ? LevelGenerator.Instance.LevelPathPoints : null;
        if (points == null) return null;
        LevelPoint nearest = null;
        var nearestDistance = float.MaxValue;
        foreach (var point in points)
        {
            if (point == null) continue;
            var distance = Vector3.Distance(point.transform.position, position);
            if (distance < nearestDistance && distance < 20f &&
                Passable(position, point.transform.position + BodyHeight, 0.15f))
            {
                nearestDistance = distance;
                nearest = point;
            }
        }
        return nearest;
    }

    private static LevelPoint Nearest(Vector3 position)
    {
        var points = LevelGenerator.Instance != null ? LevelGenerator.Instance.LevelPathPoints : null;
        LevelPoint nearest = null;
        var nearestDistance = float.MaxValue;
        if (points == null) return null;
        foreach (var point in points)
        {
            if (point == null) continue;
            var distance = Vector3.Distance(point.transform.position, position);
            if (distance < nearestDistance) { nearestDistance = distance; nearest = point; }
        }
        return nearest;
    }

    /// <summary>
    /// Returns a polyline of the given length that starts at `from` and continues along `path` from
    /// the nearest segment onward. `remaining` holds the distance walked so far. If the path runs
    /// out, the line is extended straight on.
    /// </summary>
    internal static List<Vector3> Ahead(List<Vector3> path, Vector3 from, float length)
    {
        var result = new List<Vector3> { from };
        // For a one-point path the loop never runs and walking starts at that single point; an empty
        // path walks nothing.
        var segment = Mathf.Max(path.Count - 1, 0);
        var nearest = float.MaxValue;
        for (var i = 0; i < path.Count - 1; i++)
        {
            var distance = DistanceToSegment(from, path[i], path[i + 1]);
            if (distance < nearest)
            {
                nearest = distance;
                // Walking then heads for the far end of the closest segment, not back to its
                // start.
                segment = i + 1;
            }
        }
        var remaining = 0f;
        var walked = from;
        for (var i = segment; i < path.Count && remaining < length; i++)
        {
            var step = Vector3.Distance(walked, path[i]);
            if (remaining + step > length)
            {
                // Example: length 5, from to path[1] is 3, and path[1] to path[2] is 4. After
                // path[1] the walked distance is 3, and 3+4>5 gives t=0.5, so the list ends at
                // that segment's midpoint.
                result.Add(Vector3.Lerp(walked, path[i], (length - remaining) / step));
                return result;
            }
            remaining += step;
            result.Add(path[i]);
            walked = path[i];
        }
        if (remaining < length)
        {
            // With only `from` in the result there is no direction, so the extension uses world
            // forward.
            var trend = result.Count >= 2 ? (result[result.Count - 1] - result[result.Count - 2]).normalized : Vector3.forward;
            result.Add(walked + trend * (length - remaining));
        }
        return result;
    }

    /// <summary>
    /// Sums the distances between consecutive points, giving 0 for fewer than two points.
    /// </summary>
    internal static float Length(List<Vector3> points)
    {
        var total = 0f;
        for (var i = 1; i < points.Count; i++) total += Vector3.Distance(points[i - 1], points[i]);
        return total;
    }

    /// <summary>
    /// Returns the point `distance` along the polyline. Zero or less gives the first point and
    /// anything beyond the total gives the last. The list must hold at least one point.
    /// </summary>
    internal static Vector3 Sample(List<Vector3> points, float distance)
    {
        if (distance <= 0.0f) return points[0];
        for (var i = 1; i < points.Count; i++)
        {
            var step = Vector3.Distance(points[i - 1], points[i]);
            if (distance <= step) return Vector3.Lerp(points[i - 1], points[i], step > 0.0f ? distance / step : 0.0f);
            distance -= step;
        }
        return points[points.Count - 1];
    }

    /// <summary>
    /// Projects p onto a→b with t clamped to 0..1, so ends are used past either end. A zero-length
    /// segment measures to a.
    /// </summary>
    private static float DistanceToSegment(Vector3 p, Vector3 a, Vector3 b)
    {
        var d = b - a;
        var t = d.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(p - a, d) / d.sqrMagnitude) : 0f;
        return Vector3.Distance(p, a + d * t);
    }
}
