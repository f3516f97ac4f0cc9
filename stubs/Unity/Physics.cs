// Stand-in for the Unity engine's physics: axis-aligned boxes only. Character controllers walk,
// step and fall among them, bodies fall, float and get pushed, triggers report enter and exit, and
// rays and sphere casts hit them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode { Force, Impulse }

    internal struct Box
    {
        const float Eps = 1e-4f;
        public Vector3 min, max;

        public Box(Vector3 center, Vector3 half) { min = center - half; max = center + half; }

        public Box Shift(Vector3 d) => new Box { min = min + d, max = max + d };
        public Box Grow(float r) => new Box { min = min - Vector3.one * r, max = max + Vector3.one * r };
        public bool OverlapsXZ(Box b) => min.x < b.max.x - Eps && max.x > b.min.x + Eps && min.z < b.max.z - Eps && max.z > b.min.z + Eps;
        public bool Overlaps(Box b) => OverlapsXZ(b) && min.y < b.max.y - Eps && max.y > b.min.y + Eps;
        public bool Contains(Vector3 p) => p.x > min.x && p.x < max.x && p.y > min.y && p.y < max.y && p.z > min.z && p.z < max.z;
        public Vector3 Closest(Vector3 p) =>
            new Vector3(Mathf.Clamp(p.x, min.x, max.x), Mathf.Clamp(p.y, min.y, max.y), Mathf.Clamp(p.z, min.z, max.z));
    }

    public abstract class Collider : Component
    {
        int m_Param, m_CachedStamp = -1;
        Box m_Cached;

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        /// <summary>
        /// Looks only on this object; Unity also returns a Rigidbody on a parent that the collider
        /// belongs to.
        /// </summary>
        public Rigidbody attachedRigidbody => GetComponent<Rigidbody>();

        internal bool InWorld => enabled && !m_Destroyed && EngineHost.Live(gameObject) && gameObject.activeInHierarchy;

        internal Box Box
        {
            get
            {
                int stamp = Math.Max(transform.Stamp, m_Param);
                if (stamp != m_CachedStamp)
                {
                    m_Cached = Compute();
                    m_CachedStamp = stamp;
                }
                return m_Cached;
            }
        }

        internal void Touch() => m_Param = ++Transform.s_Stamp;
        internal abstract Box Compute();
    }

    public class BoxCollider : Collider
    {
        Vector3 m_Center, m_Size = Vector3.one;

        public Vector3 center { get => m_Center; set { m_Center = value; Touch(); } }
        public Vector3 size { get => m_Size; set { m_Size = value; Touch(); } }

        // The bounds of the box turned and scaled with its transform.
        internal override Box Compute()
        {
            Vector3 half = Vector3.Scale(m_Size, transform.lossyScale) * 0.5f;
            Quaternion r = transform.rotation;
            Vector3 ax = r * new Vector3(half.x, 0f, 0f), ay = r * new Vector3(0f, half.y, 0f), az = r * new Vector3(0f, 0f, half.z);
            Vector3 extent = new Vector3(
                Math.Abs(ax.x) + Math.Abs(ay.x) + Math.Abs(az.x),
                Math.Abs(ax.y) + Math.Abs(ay.y) + Math.Abs(az.y),
                Math.Abs(ax.z) + Math.Abs(ay.z) + Math.Abs(az.z));
            return new Box(transform.TransformPoint(m_Center), extent);
        }
    }

    public class CharacterController : Collider
    {
        float m_Height = 2f, m_Radius = 0.5f;
        Vector3 m_Center;

        public float stepOffset = 0.3f;
        public float height { get => m_Height; set { m_Height = value; Touch(); } }
        public float radius { get => m_Radius; set { m_Radius = value; Touch(); } }
        public Vector3 center { get => m_Center; set { m_Center = value; Touch(); } }
        public bool isGrounded { get; private set; }

        internal override Box Compute() =>
            new Box(transform.position + m_Center, new Vector3(m_Radius, m_Height * 0.5f, m_Radius));

        public void Move(Vector3 motion)
        {
            // Returns nothing here; Unity's Move returns CollisionFlags telling which sides were
            // touched.
            if (!InWorld) return;
            Vector3 moved = Physics.Sweep(this, motion, stepOffset, out bool grounded);
            transform.position += moved;
            isGrounded = grounded;
        }
    }

    public class ControllerColliderHit
    {
        internal ControllerColliderHit(Collider collider, Vector3 point, Vector3 moveDirection)
        {
            this.collider = collider;
            this.point = point;
            this.moveDirection = moveDirection;
        }

        public Collider collider { get; }
        public Vector3 point { get; }
        public Vector3 moveDirection { get; }
    }

    public class Rigidbody : Component
    {
        internal Vector3 m_Force, m_Impulse, m_Velocity;

        public float linearDamping;
        public float angularDamping = 0.05f;
        public bool isKinematic;
        public Vector3 centerOfMass;

        // Only the linear part acts: boxes here don't turn.
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            if (mode == ForceMode.Impulse) m_Impulse += force;
            else m_Force += force;
        }
    }

    public struct RaycastHit
    {
        /// <summary>
        /// Only the point is filled in here; Unity's hit also gives collider, normal and distance.
        /// </summary>
        public Vector3 point { get; internal set; }
    }

    public static class Physics
    {
        static readonly Vector3 s_Gravity = new Vector3(0f, -9.81f, 0f);
        internal static readonly List<(Collider mover, Collider trigger)> s_Pairs = new List<(Collider, Collider)>();

        /// <summary>
        /// Empty here, since Box rebuilds itself on read once the transform's stamp has moved; in
        /// Unity this call pushes pending transform changes into the physics scene.
        /// </summary>
        public static void SyncTransforms() { }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance) =>
            Cast(origin, 0f, direction, out hitInfo, maxDistance);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance) =>
            Cast(origin, radius, direction, out hitInfo, maxDistance);

        // The nearest non-trigger box that the ray (grown by radius) enters; boxes it starts in are passed.
        static bool Cast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            Vector3 d = direction.normalized;
            float best = maxDistance;
            bool found = false;
            foreach (Collider c in EngineHost.s_Colliders)
            {
                // Triggers are always passed over here; Unity's queries hit triggers unless
                // Physics.queriesHitTriggers is off or the call asks otherwise, and also take a
                // layer mask.
                if (c.isTrigger || !c.InWorld) continue;
                Box b = c.Box.Grow(radius);
                if (b.Contains(origin) || !Enter(origin, d, b, out float t) || t > best) continue;
                best = t;
                found = true;
                hitInfo = new RaycastHit { point = origin + d * t };
            }
            return found;
        }

        static bool Enter(Vector3 o, Vector3 d, Box b, out float t)
        {
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            for (int axis = 0; axis < 3; axis++)
            {
                float oa = axis == 0 ? o.x : axis == 1 ? o.y : o.z;
                float da = axis == 0 ? d.x : axis == 1 ? d.y : d.z;
                float lo = axis == 0 ? b.min.x : axis == 1 ? b.min.y : b.min.z;
                float hi = axis == 0 ? b.max.x : axis == 1 ? b.max.y : b.max.z;
                if (Math.Abs(da) < 1e-8f)
                {
                    if (oa <= lo || oa >= hi) { t = 0f; return false; }
                    continue;
                }
                float t1 = (lo - oa) / da, t2 = (hi - oa) / da;
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
            }
            t = near;
            return near <= far && near >= 0f;
        }

        // Moves a collider's box along x, then z, where no box rises more than stepOffset above its
        // feet, then stands it on the highest top within reach under it, or lets it fall.
        internal static Vector3 Sweep(Collider self, Vector3 motion, float stepOffset, out bool grounded)
        {
            Box box = self.Box;
            float reach = Math.Abs(motion.x) + Math.Abs(motion.y) + Math.Abs(motion.z) + stepOffset + 0.1f;
            Box area = box.Grow(reach);
            List<Collider> solids = EngineHost.s_Colliders
                .Where(c => !c.isTrigger && c.gameObject != self.gameObject && c.InWorld && c.Box.Overlaps(area))
                .ToList();
            Vector3 moved = Vector3.zero;
            Vector3 flat = new Vector3(motion.x, 0f, motion.z).normalized;
            for (int axis = 0; axis < 2; axis++)
            {
                Vector3 d = axis == 0 ? new Vector3(motion.x, 0f, 0f) : new Vector3(0f, 0f, motion.z);
                if (d.sqrMagnitude == 0f) continue;
                Box next = box.Shift(d);
                bool blocked = false;
                foreach (Collider c in solids)
                {
                    Box b = c.Box;
                    if (!next.Overlaps(b) || b.max.y <= box.min.y + stepOffset) continue;
                    blocked = true;
                    // Only blocked sideways steps into objects with a Rigidbody send
                    // OnControllerColliderHit here; Unity sends it for any collider the controller
                    // touches while moving, ground included.
                    if (self is CharacterController && c.attachedRigidbody != null)
                    {
                        Vector3 middle = (box.min + box.max) * 0.5f;
                        EngineHost.SendToObject(self.gameObject, "OnControllerColliderHit",
                            new ControllerColliderHit(c, b.Closest(middle), flat));
                    }
                }
                if (blocked) continue;
                box = next;
                moved += d;
            }
            float feet = box.min.y, target = feet + motion.y;
            float ground = float.NegativeInfinity, ceiling = float.PositiveInfinity;
            foreach (Collider c in solids)
            {
                Box b = c.Box;
                if (!box.OverlapsXZ(b)) continue;
                if (b.max.y <= feet + stepOffset + 1e-4f && b.max.y >= target - 1e-4f) ground = Math.Max(ground, b.max.y);
                if (b.min.y >= box.max.y - 1e-4f) ceiling = Math.Min(ceiling, b.min.y);
            }
            grounded = ground > float.NegativeInfinity;
            float newFeet = grounded ? ground : Math.Min(target, ceiling - (box.max.y - box.min.y));
            moved.y = newFeet - self.Box.min.y;
            return moved;
        }

        internal static void Step(float dt)
        {
            foreach (Rigidbody body in EngineHost.s_Bodies.ToArray())
            {
                if (body.isKinematic || body.m_Destroyed || !EngineHost.Live(body.gameObject) || !body.gameObject.activeInHierarchy) continue;
                // Bodies weigh 1, Unity's default mass.
                Vector3 v = body.m_Velocity + (s_Gravity + body.m_Force) * dt + body.m_Impulse;
                body.m_Force = body.m_Impulse = Vector3.zero;
                v = v * (1f / (1f + body.linearDamping * dt));
                Vector3 motion = v * dt;
                Collider box = body.GetComponents<Collider>().FirstOrDefault(c => !c.isTrigger && c.InWorld);
                Vector3 moved = motion;
                bool grounded = false;
                if (box != null) moved = Sweep(box, motion, 0f, out grounded);
                body.transform.position += moved;
                if (moved.x != motion.x) v.x = 0f;
                if (moved.z != motion.z) v.z = 0f;
                if (grounded && v.y < 0f) v.y = 0f;
                body.m_Velocity = v;
            }
            UpdateTriggers();
        }

        // Bodies and controllers that start or stop overlapping a trigger tell both objects.
        static void UpdateTriggers()
        {
            Collider[] live = EngineHost.s_Colliders.Where(c => c.InWorld).ToArray();
            Collider[] triggers = live.Where(c => c.isTrigger).ToArray();
            var now = new List<(Collider, Collider)>();
            foreach (Collider mover in live)
            {
                if (mover.isTrigger || !(mover is CharacterController || mover.attachedRigidbody != null)) continue;
                foreach (Collider trigger in triggers)
                    if (trigger.gameObject != mover.gameObject && mover.Box.Overlaps(trigger.Box)) now.Add((mover, trigger));
            }
            // No OnTriggerStay is ever sent here; Unity sends it every physics step while a pair
            // keeps overlapping.
            foreach ((Collider mover, Collider trigger) in now)
                if (!s_Pairs.Any(p => ReferenceEquals(p.mover, mover) && ReferenceEquals(p.trigger, trigger)))
                    Tell(mover, trigger, "OnTriggerEnter");
            foreach ((Collider mover, Collider trigger) in s_Pairs)
                if (mover.InWorld && trigger.InWorld && !now.Any(p => ReferenceEquals(p.Item1, mover) && ReferenceEquals(p.Item2, trigger)))
                    Tell(mover, trigger, "OnTriggerExit");
            s_Pairs.Clear();
            s_Pairs.AddRange(now);
        }

        static void Tell(Collider mover, Collider trigger, string message)
        {
            EngineHost.SendToObject(mover.gameObject, message, trigger);
            EngineHost.SendToObject(trigger.gameObject, message, mover);
        }
    }
}
