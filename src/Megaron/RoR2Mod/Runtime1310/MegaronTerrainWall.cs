using UnityEngine;

namespace Megaron.RoR2Mod.Runtime1310 {
/// <summary>
/// Makes the bundle effect's white ground wave follow the terrain. The wave gets its own ring
/// mesh, and each frame, after TU1MegaBombEffect has scaled it, every bottom corner of the ring is
/// dropped onto the world ground straight below it, with its top corner the wave's height above.
/// A corner with no ground under it stays at the blast's height.
/// </summary>
internal sealed class MegaronTerrainWall : MonoBehaviour {
    // Rays start this far above the blast and reach as far below it (world metres).
    private const float Reach = 200f;
    private Transform wave;
    private Renderer waveRenderer;
    private Mesh ring;
    private Vector3[] flat, dropped;

    internal void Begin() {
        wave = transform.Find("Subtype5_A/Continuous_White_Wave");
        MeshFilter filter = wave ? wave.GetComponent<MeshFilter>() : null;
        if (!filter) return;
        waveRenderer = wave.GetComponent<Renderer>();
        ring = TU1MegaBombGeometry.GroundRing();
        ring.MarkDynamic();
        filter.sharedMesh = ring;
        flat = ring.vertices;
        dropped = ring.vertices;
    }

    /// <summary>
    /// GroundRing keeps four corners per side: outer bottom, outer top, inner top, inner bottom.
    /// Nothing is cast while the wave is hidden.
    /// </summary>
    private void LateUpdate() {
        if (!ring || !wave || !waveRenderer || !waveRenderer.enabled || Mathf.Abs(wave.lossyScale.y) < .0001f) return;
        int mask = (int)RoR2.LayerIndex.world.mask;
        for (int side = 0; side < flat.Length; side += 4) {
            Drop(side, side + 1, mask);
            Drop(side + 3, side + 2, mask);
        }
        ring.vertices = dropped;
        ring.RecalculateBounds();
    }

    private void Drop(int bottom, int top, int mask) {
        Vector3 corner = wave.TransformPoint(flat[bottom]);
        RaycastHit hit;
        float y = Physics.Raycast(corner + Vector3.up * Reach, Vector3.down, out hit, Reach * 2f, mask, QueryTriggerInteraction.Ignore)
            ? wave.InverseTransformPoint(hit.point).y : 0f;
        dropped[bottom].y = y;
        dropped[top].y = y + 1f;
    }

    private void OnDestroy() { if (ring) Destroy(ring); }
}
}
