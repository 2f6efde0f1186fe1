/*
 * Each frame Update checks that the body is a living player this client controls, reports mouse
 * and attack-skill presses to the gate, then runs either the ground aim or the map's zoom, pan and
 * pick. Any aimed or picked point goes through MegaronTeleportPlacement.Evaluate, whose result
 * colours the circle and markers and supplies the hint text. The teleport skill reads Confirming
 * and calls TakeDestination while it builds its state. Close restores the cursor and closes the
 * gate; Escape, losing local control and disabling the component all lead to it.
 */
using RoR2;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Megaron.RoR2Mod.Runtime1310
{
    /// <summary>
    /// The local player's teleport destination picking: Shift ground-circle targeting and the T map.
    /// Both block combat input through one gate, so the clicks and presses that pick a destination
    /// never also fire a weapon.
    /// </summary>
    public sealed class MegaronTeleportMap : MonoBehaviour
    {
        /// <summary>
        /// MapPixels is the side of the square map in GUI pixels; MessageSeconds is how long a
        /// Rejected message stays up, in unscaled time.
        /// </summary>
        private const float MapPixels = 720f, MessageSeconds = 3f;
        /// <summary>
        /// A redraw casts one ray per texel, so 64 × 64 = 4096 raycasts.
        /// </summary>
        private const int Texels = 64, CirclePoints = 48;
        private readonly MegaronInputGate gate = new MegaronInputGate();
        private CharacterBody body;
        private bool targeting, open, cursorWas;
        private CursorLockMode lockWas;
        private Vector3 aimPoint, lastMouse, drawnCentre;
        /// <summary>
        /// picked is the point clicked on the map; pending holds it only while Confirm's
        /// ExecuteIfReady call runs.
        /// </summary>
        private Vector3? picked, pending;
        private MegaronPlacement fit = new MegaronPlacement();
        private Vector2 pan;
        /// <summary>
        /// drawnExtent and drawnCentre record what the terrain texture shows, so Navigate redraws
        /// only after the view changes.
        /// </summary>
        private float zoom = 1f, drawnExtent, messageUntil;
        private string message;
        private LineRenderer circle;
        private Texture2D terrain;

        internal bool BlockCombat => gate.Blocked(Time.frameCount);
        /// <summary>
        /// True while a press of the teleport skill would confirm a destination rather than start
        /// targeting.
        /// </summary>
        internal bool Confirming => targeting || pending.HasValue;

        /// <summary>
        /// Anything else closes targeting and the map in Update and hides all GUI.
        /// </summary>
        private bool Local => body && body.isPlayerControlled && body.hasEffectiveAuthority && body.healthComponent && body.healthComponent.alive;

        private static bool Typing
        {
            // A focused text field (chat, for example) keeps the map key from opening the map.
            get { EventSystem es = EventSystem.current; GameObject selected = es ? es.currentSelectedGameObject : null; return selected && (selected.GetComponent<InputField>() || selected.GetComponent<TMP_InputField>()); }
        }

        /// <summary>
        /// GUI coordinates, y growing downward, with the map centred on screen.
        /// </summary>
        private Rect MapRect => new Rect((Screen.width - MapPixels) * .5f, (Screen.height - MapPixels) * .5f, MapPixels, MapPixels);
        /// <summary>
        /// Half the map's side in metres: the whole teleport range at zoom 1.
        /// </summary>
        private float Extent => MegaronConfig.TeleportRange.Value / zoom;
        /// <summary>
        /// pan.x is world X and pan.y is world Z.
        /// </summary>
        private Vector3 Centre => body.transform.position + new Vector3(pan.x, 0f, pan.y);

        private void Awake() { body = GetComponent<CharacterBody>(); }

        internal void BeginTargeting() { targeting = true; gate.Open(); }

        /// <summary>
        /// The map's confirmed point comes first; otherwise the targeting circle's point, which
        /// ends targeting.
        /// </summary>
        internal bool TakeDestination(out Vector3 point)
        {
            // Returned without closing, so the map stays open until Confirm sees the result of the
            // skill press.
            if (pending.HasValue) { point = pending.Value; pending = null; return true; }
            point = aimPoint;
            // Outside targeting aimPoint is still written but no destination is reported.
            if (!targeting) return false;
            Close();
            return true;
        }

        internal void Rejected(string text) { message = text; messageUntil = Time.unscaledTime + MessageSeconds; }

        private void Close()
        {
            // Closing twice does nothing; the cursor is restored only when the map saved it.
            if (!targeting && !open) return;
            if (open) { Cursor.visible = cursorWas; Cursor.lockState = lockWas; }
            targeting = open = false; picked = null;
            gate.Close(Time.frameCount);
            if (circle) circle.enabled = false;
        }

        private void Update()
        {
            if (!Local) { Close(); return; }
            InputBankTest bank = body.inputBank;
            gate.ObserveButtons(Time.frameCount, Input.GetMouseButton(0) || Input.GetMouseButton(1) || bank && (bank.skill1.down || bank.skill2.down));
            if ((targeting || open) && Input.GetKeyDown(KeyCode.Escape)) { Close(); return; }
            if (!open && !Typing && MegaronConfig.TeleportMapKey.Value.IsDown())
            {
                // Any ground targeting ends first, so the map is the only picker active.
                Close();
                open = true; gate.Open(); pan = Vector2.zero; zoom = 1f; lastMouse = Input.mousePosition;
                cursorWas = Cursor.visible; lockWas = Cursor.lockState; Cursor.visible = true; Cursor.lockState = CursorLockMode.None;
            }
            if (targeting) Aim();
            if (open) Navigate();
        }

        /// <summary>
        /// The aim ray reaches twice the range, so a point out of range still shows (red) and, if
        /// confirmed, is refused by the server. A ray that hits nothing aims at full range.
        /// </summary>
        private void Aim()
        {
            Ray ray = body.inputBank ? body.inputBank.GetAimRay() : new Ray(body.corePosition, transform.forward);
            float range = MegaronConfig.TeleportRange.Value;
            bool hit = Physics.Raycast(ray.origin, ray.direction, out RaycastHit ground, range * 2f, (int)LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            aimPoint = hit ? ground.point : ray.origin + ray.direction * range;
            fit = MegaronTeleportPlacement.Evaluate(body, aimPoint);
            if (!circle)
            {
                circle = MegaronFx.Line(new GameObject("Megaron Teleport Circle").transform, .35f, Color.green, Color.green);
                circle.positionCount = CirclePoints; circle.loop = true; circle.endWidth = circle.startWidth;
            }
            // The circle shows only where the ray met the world, but fit is still evaluated for
            // the full-range point.
            circle.enabled = hit;
            circle.startColor = circle.endColor = fit.Fits ? Color.green : Color.red;
            // Radius is half the tank's width, drawn 0.3 m above the aim point.
            float radius = MegaronConfig.Width * .5f;
            for (int i = 0; i < CirclePoints; i++)
            {
                float a = i * Mathf.PI * 2f / CirclePoints;
                circle.SetPosition(i, aimPoint + new Vector3(Mathf.Cos(a) * radius, .3f, Mathf.Sin(a) * radius));
            }
        }

        /// <summary>
        /// Screen y grows upward and map y downward, while the map's up is world +Z.
        /// </summary>
        private void Navigate()
        {
            float scroll = Input.mouseScrollDelta.y;
            // Each wheel notch scales zoom by 1.25, kept between 1 and 16; two notches in from 1
            // give 1.5625, so Extent becomes range / 1.5625.
            if (scroll != 0f) zoom = Mathf.Clamp(zoom * Mathf.Pow(1.25f, scroll), 1f, 16f);
            Vector3 mouse = Input.mousePosition;
            // World metres per screen pixel: a range of 100 at zoom 1 gives 200 / 720 ≈ 0.28.
            float metres = Extent * 2f / MapPixels;
            // The press frame is skipped, so a stale lastMouse cannot make the view jump; dragging
            // right lowers pan.x, so the ground follows the cursor.
            if (Input.GetMouseButton(1) && !Input.GetMouseButtonDown(1)) pan -= new Vector2(mouse.x - lastMouse.x, mouse.y - lastMouse.y) * metres;
            lastMouse = mouse;
            Rect map = MapRect;
            Vector2 gui = new Vector2(mouse.x, Screen.height - mouse.y);
            if (Input.GetMouseButtonDown(0) && map.Contains(gui))
            {
                // A pixel right of centre is +X and one above it (smaller GUI y) is +Z; the point
                // keeps Centre's height until grounded.
                Vector3 at = Centre + new Vector3(gui.x - map.center.x, 0f, map.center.y - gui.y) * metres;
                picked = Ground(at, out Vector3 point) ? point : at;
            }
            if (picked.HasValue) fit = MegaronTeleportPlacement.Evaluate(body, picked.Value);
            if (Input.GetKeyDown(KeyCode.Return)) Confirm();
            // Confirm may have closed the map, and nothing is then redrawn.
            if (!open) return;
            // Redraws when there is no texture yet, the centre has moved more than one screen
            // pixel's worth of metres, or the zoom changed.
            if (!terrain || (drawnCentre - Centre).sqrMagnitude > metres * metres || drawnExtent != Extent) Draw();
        }

        private bool Ground(Vector3 at, out Vector3 point)
        {
            float range = MegaronConfig.TeleportRange.Value;
            // The ray starts one range above the tank's height and reaches one range below it;
            // ground outside that band counts as none.
            bool hit = Physics.Raycast(new Vector3(at.x, body.transform.position.y + range, at.z), Vector3.down, out RaycastHit ground, range * 2f, (int)LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            point = ground.point;
            return hit;
        }

        /// <summary>
        /// Ground is shaded by its height against the tank's: black where there is none, brighter
        /// above, darker below, over a span of one map side.
        /// </summary>
        private void Draw()
        {
            if (!terrain) terrain = new Texture2D(Texels, Texels) { name = "Megaron teleport map" };
            drawnCentre = Centre; drawnExtent = Extent;
            var pixels = new Color[Texels * Texels];
            float cell = drawnExtent * 2f / Texels, y = body.transform.position.y;
            for (int j = 0; j < Texels; j++)
                for (int i = 0; i < Texels; i++)
                {
                    Vector3 at = drawnCentre + new Vector3((i + .5f) * cell - drawnExtent, 0f, (j + .5f) * cell - drawnExtent);
                    // With drawnExtent 50 and ground 25 m above the tank, shade is .5 + 25 / 100 =
                    // .75; heights beyond half a map side either way clamp to 0 or 1.
                    float shade = Ground(at, out Vector3 point) ? Mathf.Clamp01(.5f + (point.y - y) / (drawnExtent * 2f)) : -1f;
                    // Row j grows with world Z, and Unity's texture row 0 is the bottom, so world
                    // +Z ends up at the top of the drawn map.
                    pixels[j * Texels + i] = shade < 0f ? Color.black : new Color(.25f + .45f * shade, .35f + .5f * shade, .25f + .3f * shade, 1f);
                }
            terrain.SetPixels(pixels); terrain.Apply();
        }

        /// <summary>
        /// Runs the utility skill with the picked point. The map closes only once the skill has
        /// accepted the press; a refusal keeps it open with a message.
        /// </summary>
        private void Confirm()
        {
            GenericSkill utility = body.skillLocator ? body.skillLocator.utility : null;
            if (!picked.HasValue || !utility) return;
            // Set just around the press, so TakeDestination can hand the map's point to the
            // skill's state and it is never left over afterwards.
            pending = picked;
            bool sent = utility.ExecuteIfReady();
            pending = null;
            if (sent) Close(); else Rejected("Teleport is not ready.");
        }

        private void Marker(Vector3 world, Color color)
        {
            Rect map = MapRect;
            float pixels = MapPixels / (Extent * 2f);
            // The inverse of the click mapping in Navigate; markers outside the map square are not
            // drawn.
            Vector2 at = map.center + new Vector2(world.x - Centre.x, Centre.z - world.z) * pixels;
            if (!map.Contains(at)) return;
            GUI.color = color; GUI.Box(new Rect(at.x - 7f, at.y - 7f, 14f, 14f), ""); GUI.color = Color.white;
        }

        private void OnGUI()
        {
            if (!Local) return;
            if (Time.unscaledTime < messageUntil)
            {
                GUI.color = new Color(1f, .4f, .35f); GUI.Box(new Rect(Screen.width * .5f - 220f, Screen.height * .25f, 440f, 28f), message); GUI.color = Color.white;
            }
            if (targeting) GUI.Box(new Rect(Screen.width * .5f - 280f, Screen.height - 130f, 560f, 26f), "TELEPORT  •  " + fit.Message + "  •  Shift: teleport  •  Escape: cancel");
            if (!open) return;
            Rect map = MapRect;
            GUI.Box(new Rect(map.x, map.y - 30f, map.width, 26f), "TELEPORT MAP  •  wheel: zoom  •  right-drag: pan  •  click: pick  •  Return: teleport  •  Escape: close");
            if (terrain) GUI.DrawTexture(map, terrain);
            Marker(body.transform.position, new Color(0f, 1f, 1f));
            if (picked.HasValue) { Marker(picked.Value, fit.Fits ? Color.green : Color.red); GUI.Label(new Rect(map.x, map.yMax + 4f, map.width - 130f, 28f), fit.Message); }
            // The button runs the same Confirm as Return.
            if (GUI.Button(new Rect(map.xMax - 120f, map.yMax + 4f, 120f, 28f), "Teleport")) Confirm();
        }

        private void OnDisable() { Close(); }

        private void OnDestroy()
        {
            // The circle's parent object was created in Aim and belongs to this component.
            if (circle) Destroy(circle.transform.parent.gameObject);
            if (terrain) Destroy(terrain);
        }
    }
}
