/*
 * Pushes a Rigidbody upward in proportion to how far its offset position sits below a reference
 * transform's Y, and switches its damping between underwater values and the stored defaults on
 * each physics step. Start caches the original damping and, unless the object is marked spherical,
 * moves the center of mass down so the body tends to stay upright.
 */
using UnityEngine;

[RequireComponent(typeof(Rigidbody))]
public class BuoyancyObject : MonoBehaviour
{
    [Header("Water Settings")]
    [Tooltip("水面のオブジェクト（Y座標の基準）をアタッチします")]
    public Transform waterSurface;
    public float heightOffset = 0f;

    [Header("Buoyancy Settings")]
    public float floatForce = 15f;
    public float underwaterDrag = 3f;
    public float underwaterAngularDrag = 1f;
    
    [Header("Center of Mass Settings")]
    [Tooltip("チェックを入れると、球体のように上下関係なく自然に回転して浮きます")]
    public bool isSpherical = false;
    
    [Tooltip("isSphericalがオフの時のみ適用される重心のYオフセット（おきあがりこぼし効果）")]
    public float centerOfMassOffset = -0.5f; 

    private Rigidbody rb;
    private float defaultDrag;
    private float defaultAngularDrag;

    void Start()
    {
        rb = GetComponent<Rigidbody>();
        // Cached before any change so the above-water branch can restore them.
        defaultDrag = rb.linearDamping;
        defaultAngularDrag = rb.angularDamping;

        if (!isSpherical)
        {
            // 箱や人型は、設定した重心オフセットにして安定させる
            rb.centerOfMass = new Vector3(0f, centerOfMassOffset, 0f);
        }
    }

    void FixedUpdate()
    {
        if (waterSurface == null) return;

        // heightOffsetを適用した浮力計算
        float objectY = transform.position.y - heightOffset;
        // Positive means below the surface. For example, with the surface at y=0, the object at
        // y=-2 and no offset, the depth is 2, and the default floatForce of 15 gives an upward
        // force of 30.
        float submergedDepth = waterSurface.position.y - objectY;

        if (submergedDepth > 0f)
        {
            Vector3 force = Vector3.up * floatForce * submergedDepth;
            // The force acts at the transform origin, which differs from the center of mass when
            // the offset is set, so a tilted body also gets torque.
            rb.AddForceAtPosition(force, transform.position, ForceMode.Force);

            rb.linearDamping = underwaterDrag;
            rb.angularDamping = underwaterAngularDrag;
        }
        else
        {
            rb.linearDamping = defaultDrag;
            rb.angularDamping = defaultAngularDrag;
        }
    }
}
