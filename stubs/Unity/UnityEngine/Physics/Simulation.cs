// Stand-in for Unity's physics step: rigid bodies moved, their box colliders kept out of other colliders, OnCollisionEnter sent.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// One step after the FixedUpdate scripts: gravity and the gathered forces change the bodies' velocities; where a
    /// body's box collider has sunk into a collider its layer meets, the speed into it is taken away, with friction; the
    /// bodies move and are pushed back out. A body's first touch of another body or a static collider sends its
    /// scripts OnCollisionEnter.
    /// </summary>
    internal static class Simulation
    {
        const int Iterations = 8;
        const float Friction = 0.6f;
        // Depth left in, so resting contacts stay touching, and the share of the rest taken out in a step.
        const float Slop = 0.005f, PushShare = 0.8f;
        // How far under a mesh's face a point still counts as inside it.
        const float MeshDepth = 0.5f;

        class Contact
        {
            public Rigidbody A, B;          // B is null for a static collider
            public Collider Own, Other;
            public Vector3 Point, Normal;   // the normal points out of Other, toward A
            public float Depth, Impulse;
            public Vector3 FrictionImpulse;
            public Vector3 Relative;        // Other's velocity less A's at the point, before the step
        }

        struct Box
        {
            public Vector3 Center;
            public Vector3[] Axes;
            public float[] Half;

            public static Box Of(BoxCollider c)
            {
                Transform t = c.transform;
                Vector3 half = Vector3.Scale(c.size, t.lossyScale) * 0.5f;
                return new Box
                {
                    Center = t.TransformPoint(c.center),
                    Half = new[] { Mathf.Abs(half.x), Mathf.Abs(half.y), Mathf.Abs(half.z) },
                    Axes = new[] { t.right, t.up, t.forward }
                };
            }

            // Bit 0 of k is +x, bit 1 +y, bit 2 +z.
            public Vector3 Corner(int k)
            {
                Vector3 p = Center;
                for (int i = 0; i < 3; i++) p += Axes[i] * ((k & (1 << i)) != 0 ? Half[i] : -Half[i]);
                return p;
            }

            public IEnumerable<(Vector3, Vector3)> Edges()
            {
                for (int k = 0; k < 8; k++)
                    for (int bit = 1; bit < 8; bit <<= 1)
                        if ((k & bit) == 0) yield return (Corner(k), Corner(k | bit));
            }

            public Vector3 Extent()
            {
                Vector3 e = Vector3.zero;
                for (int i = 0; i < 3; i++)
                {
                    Vector3 a = Axes[i] * Half[i];
                    e += new Vector3(Mathf.Abs(a.x), Mathf.Abs(a.y), Mathf.Abs(a.z));
                }
                return e;
            }

            // Inside: the way out through the nearest face the point crossed, having moved that far in the step (through
            // any face, if it was inside already), and how far that is.
            public bool Inside(Vector3 p, Vector3 moved, out Vector3 normal, out float depth)
            {
                normal = Vector3.zero;
                depth = float.MaxValue;
                bool came = false;
                for (int i = 0; i < 3; i++)
                {
                    float along = Vector3.Dot(p - Center, Axes[i]);
                    float d = Half[i] - Mathf.Abs(along);
                    if (d <= 0f) return false;
                    bool through = Mathf.Abs(along - Vector3.Dot(moved, Axes[i])) >= Half[i];
                    if (through && !came || through == came && d < depth)
                    {
                        came |= through;
                        depth = d;
                        normal = along < 0f ? -Axes[i] : Axes[i];
                    }
                }
                return true;
            }

            // The middle of the part of the segment inside the box.
            public bool Crossed(Vector3 p0, Vector3 p1, out Vector3 middle)
            {
                middle = Vector3.zero;
                float enter = 0f, exit = 1f;
                for (int i = 0; i < 3; i++)
                {
                    float start = Vector3.Dot(p0 - Center, Axes[i]), run = Vector3.Dot(p1 - p0, Axes[i]);
                    if (Mathf.Abs(run) < 1e-9f)
                    {
                        if (Mathf.Abs(start) >= Half[i]) return false;
                        continue;
                    }
                    float t0 = (-Half[i] - start) / run, t1 = (Half[i] - start) / run;
                    enter = Mathf.Max(enter, Mathf.Min(t0, t1));
                    exit = Mathf.Min(exit, Mathf.Max(t0, t1));
                }
                if (enter >= exit) return false;
                middle = p0 + (p1 - p0) * ((enter + exit) * 0.5f);
                return true;
            }
        }

        // Pairs touching after the last step: a body and the body, or else the static collider, it touched.
        static HashSet<(Rigidbody, Object)> touching = new HashSet<(Rigidbody, Object)>();

        internal static void Step(float dt)
        {
            var bodies = new List<Rigidbody>();
            var colliders = new List<Collider>();
            foreach (GameObject go in World.Objects())
            {
                if (!go.activeInHierarchy) continue;
                foreach (Component component in go.components)
                {
                    if (component is Rigidbody body && !body.destroyed) bodies.Add(body);
                    else if (component is Collider collider && collider.Live && !collider.isTrigger) colliders.Add(collider);
                }
            }
            if (bodies.Count == 0) return;

            foreach (Rigidbody body in bodies) Accelerate(body, dt);
            List<Contact> contacts = Contacts(colliders, dt);
            for (int i = 0; i < Iterations; i++)
            {
                foreach (Contact c in contacts) Solve(c);
            }
            foreach (Rigidbody body in bodies)
            {
                if (!body.isKinematic) Move(body, dt);
            }
            PushApart(contacts);
            Report(contacts);
        }

        static bool Dynamic(Rigidbody body) => body != null && !body.isKinematic;

        static void Accelerate(Rigidbody body, float dt)
        {
            if (!body.isKinematic)
            {
                Vector3 v = body.linearVelocity + (body.force / body.mass + (body.useGravity ? Physics.gravity : Vector3.zero)) * dt;
                Vector3 w = (body.angularVelocity + body.InverseInertia(body.torque) * dt) / (1f + body.angularDamping * dt);
                body.linearVelocity = v / (1f + body.linearDamping * dt);
                body.angularVelocity = w.magnitude > body.maxAngularVelocity ? w.normalized * body.maxAngularVelocity : w;
            }
            body.force = body.torque = Vector3.zero;
        }

        static void Move(Rigidbody body, float dt)
        {
            Vector3 center = body.worldCenterOfMass;
            Vector3 w = body.angularVelocity;
            Quaternion turn = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w);
            Quaternion r = turn * body.rotation;
            // Rebuilt from its axes, so rounding never skews it.
            r = Quaternion.LookRotation(r * Vector3.forward, r * Vector3.up);
            body.transform.SetPositionAndRotation(center + body.linearVelocity * dt + turn * (body.position - center), r);
        }

        static List<Contact> Contacts(List<Collider> colliders, float dt)
        {
            var contacts = new List<Contact>();
            var low = new Vector3[colliders.Count];
            var high = new Vector3[colliders.Count];
            for (int i = 0; i < colliders.Count; i++) Bounds(colliders[i], out low[i], out high[i]);
            // A mesh's faces near each body, found once for all its boxes.
            var faces = new Dictionary<(Rigidbody, Collider), List<Face>>();
            for (int i = 0; i < colliders.Count; i++)
            {
                Rigidbody a = colliders[i].attachedRigidbody;
                if (!Dynamic(a) || !(colliders[i] is BoxCollider own)) continue;
                for (int j = 0; j < colliders.Count; j++)
                {
                    Collider other = colliders[j];
                    Rigidbody b = other.attachedRigidbody;
                    // Two moving boxes are met once, from the first.
                    if (b == a || Dynamic(b) && other is BoxCollider && j < i) continue;
                    if (!Physics.LayersCollide(own.gameObject.layer, other.gameObject.layer)) continue;
                    if (low[i].x > high[j].x || low[j].x > high[i].x || low[i].y > high[j].y || low[j].y > high[i].y
                        || low[i].z > high[j].z || low[j].z > high[i].z) continue;
                    int first = contacts.Count;
                    if (other is BoxCollider box) BoxInBox(Box.Of(own), Box.Of(box), p => (Velocity(a, p) - Velocity(b, p)) * dt, contacts);
                    else if (other is MeshCollider mesh && b == null)
                    {
                        if (!faces.TryGetValue((a, mesh), out var near)) faces[(a, mesh)] = near = Near(a, mesh, colliders, low, high);
                        BoxInMesh(Box.Of(own), near, contacts);
                    }
                    for (int k = first; k < contacts.Count; k++)
                    {
                        Contact c = contacts[k];
                        c.A = a;
                        c.B = b;
                        c.Own = own;
                        c.Other = other;
                        c.Relative = Velocity(b, c.Point) - Velocity(a, c.Point);
                    }
                }
            }
            return contacts;
        }

        static void Bounds(Collider collider, out Vector3 low, out Vector3 high)
        {
            if (collider is BoxCollider box)
            {
                Box b = Box.Of(box);
                low = b.Center - b.Extent();
                high = b.Center + b.Extent();
                return;
            }
            low = high = collider.transform.position;
            if (!(collider is MeshCollider mesh) || mesh.sharedMesh == null) return;
            for (int k = 0; k < 8; k++)
            {
                Mesh m = mesh.sharedMesh;
                Vector3 corner = new Vector3((k & 1) != 0 ? m.boundsMax.x : m.boundsMin.x, (k & 2) != 0 ? m.boundsMax.y : m.boundsMin.y,
                    (k & 4) != 0 ? m.boundsMax.z : m.boundsMin.z);
                Vector3 p = collider.transform.TransformPoint(corner);
                low = k == 0 ? p : Vector3.Min(low, p);
                high = k == 0 ? p : Vector3.Max(high, p);
            }
        }

        // The corners of each box inside the other, and the middles of the edges that cross the other; moved is how far
        // a point of own moves against other in a step.
        static void BoxInBox(Box own, Box other, System.Func<Vector3, Vector3> moved, List<Contact> contacts)
        {
            for (int k = 0; k < 8; k++)
            {
                Vector3 p = own.Corner(k);
                if (other.Inside(p, moved(p), out Vector3 n, out float d)) contacts.Add(new Contact { Point = p, Normal = n, Depth = d });
                p = other.Corner(k);
                if (own.Inside(p, -moved(p), out n, out d)) contacts.Add(new Contact { Point = p, Normal = -n, Depth = d });
            }
            foreach ((Vector3 p0, Vector3 p1) in own.Edges())
            {
                if (other.Crossed(p0, p1, out Vector3 m) && other.Inside(m, moved(m), out Vector3 n, out float d))
                    contacts.Add(new Contact { Point = m, Normal = n, Depth = d });
            }
            foreach ((Vector3 p0, Vector3 p1) in other.Edges())
            {
                if (own.Crossed(p0, p1, out Vector3 m) && own.Inside(m, -moved(m), out Vector3 n, out float d))
                    contacts.Add(new Contact { Point = m, Normal = -n, Depth = d });
            }
        }

        class Face
        {
            public Vector3 A, B, C, Normal, Low, High;
            public float Area;
        }

        // The mesh's faces within the ball around the body's boxes.
        static List<Face> Near(Rigidbody body, MeshCollider mesh, List<Collider> colliders, Vector3[] low, Vector3[] high)
        {
            Vector3 min = Vector3.zero, max = Vector3.zero;
            bool any = false;
            for (int i = 0; i < colliders.Count; i++)
            {
                if (!(colliders[i] is BoxCollider) || colliders[i].attachedRigidbody != body) continue;
                min = any ? Vector3.Min(min, low[i]) : low[i];
                max = any ? Vector3.Max(max, high[i]) : high[i];
                any = true;
            }
            var faces = new List<Face>();
            foreach ((Vector3 a, Vector3 b, Vector3 c) in mesh.Triangles((min + max) * 0.5f, Vector3.down, (max - min).magnitude * 0.5f, 0f))
            {
                Vector3 n = Vector3.Cross(b - a, c - a);
                float area = n.magnitude;
                if (area < 1e-12f) continue;
                // Reaching MeshDepth behind the face, where points still count as inside.
                Vector3 back = -n / area * MeshDepth;
                faces.Add(new Face
                {
                    A = a, B = b, C = c, Normal = n / area, Area = area,
                    Low = Vector3.Min(Vector3.Min(a, b), Vector3.Min(c, a + back)), High = Vector3.Max(Vector3.Max(a, b), Vector3.Max(c, a + back))
                });
            }
            return faces;
        }

        // The corners and edge middles of the box that lie just behind one of the faces.
        static void BoxInMesh(Box own, List<Face> faces, List<Contact> contacts)
        {
            Vector3 extent = own.Extent();
            Vector3 low = own.Center - extent, high = own.Center + extent;
            if (!faces.Exists(f => low.x <= f.High.x && f.Low.x <= high.x && low.y <= f.High.y && f.Low.y <= high.y
                                   && low.z <= f.High.z && f.Low.z <= high.z)) return;
            var points = new List<Vector3>();
            for (int k = 0; k < 8; k++) points.Add(own.Corner(k));
            foreach ((Vector3 p0, Vector3 p1) in own.Edges()) points.Add((p0 + p1) * 0.5f);
            foreach (Vector3 p in points)
            {
                float depth = MeshDepth;
                Vector3 normal = Vector3.zero;
                foreach (Face f in faces)
                {
                    float behind = -Vector3.Dot(p - f.A, f.Normal);
                    if (behind <= 0f || behind >= depth || !Collider.Within(p + f.Normal * behind, f.A, f.B, f.C, f.Normal, f.Area)) continue;
                    depth = behind;
                    normal = f.Normal;
                }
                if (normal != Vector3.zero) contacts.Add(new Contact { Point = p, Normal = normal, Depth = depth });
            }
        }

        static Vector3 Velocity(Rigidbody body, Vector3 point) => body != null ? body.GetPointVelocity(point) : Vector3.zero;

        // What an impulse along the unit direction at the contact changes the speed along it by, inverted.
        static float MassAlong(Contact c, Vector3 direction)
        {
            float inverse = 0f;
            foreach (Rigidbody body in new[] { c.A, c.B })
            {
                if (!Dynamic(body)) continue;
                Vector3 arm = Vector3.Cross(c.Point - body.worldCenterOfMass, direction);
                inverse += 1f / body.mass + Vector3.Dot(arm, body.InverseInertia(arm));
            }
            return inverse > 0f ? 1f / inverse : 0f;
        }

        static void Apply(Contact c, Vector3 impulse)
        {
            Give(c.A, c.Point, impulse);
            if (Dynamic(c.B)) Give(c.B, c.Point, -impulse);
        }

        static void Give(Rigidbody body, Vector3 point, Vector3 impulse)
        {
            body.linearVelocity += impulse / body.mass;
            body.angularVelocity += body.InverseInertia(Vector3.Cross(point - body.worldCenterOfMass, impulse));
        }

        // The speed into the other collider taken away, then the sliding held back up to friction's share of that.
        static void Solve(Contact c)
        {
            Vector3 v = Velocity(c.A, c.Point) - Velocity(c.B, c.Point);
            float total = Mathf.Max(c.Impulse - Vector3.Dot(v, c.Normal) * MassAlong(c, c.Normal), 0f);
            Apply(c, c.Normal * (total - c.Impulse));
            c.Impulse = total;

            v = Velocity(c.A, c.Point) - Velocity(c.B, c.Point);
            Vector3 slide = v - c.Normal * Vector3.Dot(v, c.Normal);
            if (slide.sqrMagnitude < 1e-12f) return;
            Vector3 friction = c.FrictionImpulse - slide * MassAlong(c, slide.normalized);
            float most = Friction * c.Impulse;
            if (friction.magnitude > most) friction = friction.normalized * most;
            Apply(c, friction - c.FrictionImpulse);
            c.FrictionImpulse = friction;
        }

        // Each body moved out far enough for its deepest contact along each way out, shared by mass between two bodies.
        static void PushApart(List<Contact> contacts)
        {
            var pushes = new Dictionary<Rigidbody, Vector3>();
            foreach (Contact c in contacts)
            {
                float need = (c.Depth - Slop) * PushShare;
                if (need <= 0f) continue;
                float share = Dynamic(c.B) ? c.B.mass / (c.A.mass + c.B.mass) : 1f;
                Raise(pushes, c.A, c.Normal, need * share);
                if (Dynamic(c.B)) Raise(pushes, c.B, -c.Normal, need * (1f - share));
            }
            foreach (KeyValuePair<Rigidbody, Vector3> push in pushes) push.Key.position += push.Value;
        }

        static void Raise(Dictionary<Rigidbody, Vector3> pushes, Rigidbody body, Vector3 normal, float amount)
        {
            pushes.TryGetValue(body, out Vector3 push);
            float have = Vector3.Dot(push, normal);
            if (have < amount) pushes[body] = push + normal * (amount - have);
        }

        // OnCollisionEnter, on both sides, for each pair that touches now and didn't after the last step.
        static void Report(List<Contact> contacts)
        {
            var groups = new Dictionary<(Rigidbody, Object), Collision>();
            var order = new List<(Rigidbody, Object)>();
            foreach (Contact c in contacts)
            {
                Add(c.A, c.B != null ? c.B : c.Other, c.Other, c, 1f);
                if (c.B != null) Add(c.B, c.A, c.Own, c, -1f);
            }

            void Add(Rigidbody body, Object key, Collider other, Contact c, float sign)
            {
                if (!groups.TryGetValue((body, key), out Collision collision))
                {
                    collision = new Collision { collider = other, relativeVelocity = c.Relative * sign };
                    groups[(body, key)] = collision;
                    order.Add((body, key));
                }
                collision.impulse += (c.Normal * c.Impulse + c.FrictionImpulse) * sign;
                var points = new List<ContactPoint>(collision.contactPoints)
                {
                    new ContactPoint { point = c.Point, normal = c.Normal * sign, separation = -c.Depth }
                };
                collision.contactPoints = points.ToArray();
            }

            HashSet<(Rigidbody, Object)> before = touching;
            touching = new HashSet<(Rigidbody, Object)>(order);
            foreach ((Rigidbody body, Object key) in order)
            {
                if (before.Contains((body, key)) || body.destroyed) continue;
                foreach (Component component in body.gameObject.components.ToArray())
                {
                    if (component is MonoBehaviour script && script.awoken && !script.destroyed)
                        World.Send(script, script.messages.OnCollisionEnter, groups[(body, key)]);
                }
            }
        }
    }
}
