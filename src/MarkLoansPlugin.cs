/*
 * Places an interactive loan-shark figure inside the networked elevator and opens the loan menu
 * when the local player uses it. MarkVisual loads a model once into a hidden cache. Its Tick does
 * work at most once per second and rebuilds a copy under the current elevator whenever the
 * elevator, offset or height changes. Each rebuild scales the model, sets it on a floor found by
 * raycast, sizes a box collider around it and adds a name label. MarkNameFacing turns that label
 * with the main camera, and MarkInteractable checks Near before opening the menu.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Mirror;
using System;
using System.IO;
using TMPro;
using UnityEngine;

namespace MarkLoans
{
    internal sealed class MarkVisual : IDisposable
    {
        private readonly Plugin plugin; private readonly ConfigEntry<float> x, y, z, height;
        /// <summary>
        /// The cacheRoot object stays inactive and parents the template. The elevator, placedOffset
        /// and placedHeight fields record what the current mark was built for, so Tick can skip
        /// rebuilds, and warned limits the missing-model warning to one message.
        /// </summary>
        private GameObject cacheRoot, template, mark; private ElevatorManager elevator; private float nextScan; private bool warned; private Vector3 placedOffset; private float placedHeight;
        internal GameObject Mark => mark;
        /// <summary>
        /// Builds a new array on every read.
        /// </summary>
        internal float[] Offset => new float[] { x.Value, y.Value, z.Value };
        internal float Height => height.Value;
        /// <summary>
        /// A reused raycast buffer; any hits beyond 16 are dropped.
        /// </summary>
        private readonly RaycastHit[] floorHits = new RaycastHit[16];
        /// <summary>
        /// Reads ElevatorManager's non-public checkCollider field by name through Harmony.
        /// </summary>
        private static readonly AccessTools.FieldRef<ElevatorManager, Collider> ElevatorBounds = AccessTools.FieldRefAccess<ElevatorManager, Collider>("checkCollider");

        internal MarkVisual(Plugin owner, ConfigFile config)
        {
            plugin = owner;
            x = config.Bind("Mark", "CornerOffsetX", -5.2f, "Local elevator X position. All peers should use the same values.");
            y = config.Bind("Mark", "CornerOffsetY", 0f, "Local elevator floor height offset.");
            z = config.Bind("Mark", "CornerOffsetZ", 3.4f, "Local elevator Z position.");
            height = config.Bind("Mark", "ModelHeight", 2.4f, "Loan shark visual height, in Unity units.");
        }

        /// <summary>
        /// Loads the model only once. If model.json is missing or the load throws, the cache root
        /// is destroyed and template stays null, so the next call tries again; Tick calls this on
        /// every scan.
        /// </summary>
        internal void Capture()
        {
            if (template != null) return;
            cacheRoot = new GameObject("Mark Loans Visual Cache"); UnityEngine.Object.DontDestroyOnLoad(cacheRoot); cacheRoot.SetActive(false);
            string modelFolder = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "shark");
            if (!File.Exists(Path.Combine(modelFolder, "model.json"))) { UnityEngine.Object.Destroy(cacheRoot); cacheRoot = null; return; }
            try { template = SharkModel.Load(modelFolder, cacheRoot.transform); }
            catch (Exception e) { plugin.Logger.LogError("Cannot load extracted game's shark model: " + e.Message); UnityEngine.Object.Destroy(cacheRoot); cacheRoot = null; return; }
            template.name = "Mark LoanShark Template"; template.transform.localPosition = Vector3.zero; template.transform.localRotation = Quaternion.identity;
            plugin.Logger.LogInfo("Cached original loan shark pose using static meshes.");
        }

        internal void Tick()
        {
            // Unscaled time keeps the once-per-second scan running whatever Time.timeScale is.
            if (Time.unscaledTime < nextScan) return; nextScan = Time.unscaledTime + 1f; Capture();
            // Reuses the cached elevator and searches the scene only when none is cached.
            ElevatorManager current = NetworkClient.active ? (elevator != null ? elevator : UnityEngine.Object.FindAnyObjectByType<ElevatorManager>()) : null;
            // Leaving the client session or losing the elevator removes the mark and clears the
            // cache, so a later session builds it again.
            if (current == null || !NetworkClient.active) { if (mark != null) UnityEngine.Object.Destroy(mark); mark = null; elevator = null; return; }
            float[] offset = plugin.Menu.View?.MarkOffset ?? Offset; float markHeight = Mathf.Clamp(plugin.Menu.View?.MarkHeight ?? Height, .5f, 5f);
            Vector3 wanted = new Vector3(offset[0], offset[1], offset[2]);
            // Skips the rebuild when the existing mark was built for the same elevator, offset and
            // clamped height.
            if (mark != null && current == elevator && wanted == placedOffset && markHeight == placedHeight) return;
            if (template == null)
            {
                if (!warned) plugin.Logger.LogWarning("LoanShark_Body is unavailable. Install the shark folder next to MarkLoans.dll; no substitute model will be used.");
                warned = true; return;
            }
            if (mark != null) UnityEngine.Object.Destroy(mark); elevator = current; placedOffset = wanted; placedHeight = markHeight;
            mark = new GameObject("Mark The Shark", typeof(BoxCollider), typeof(MarkInteractable)); mark.transform.SetParent(elevator.transform, false);
            mark.transform.localPosition = wanted;
            var body = mark.GetComponent<BoxCollider>();

            var model = UnityEngine.Object.Instantiate(template, mark.transform);
            model.transform.localPosition = Vector3.zero;
            // A fixed 135 degree yaw inside the mark; the mark itself takes the elevator's
            // rotation.
            model.transform.localRotation = Quaternion.Euler(0f, 135f, 0f);
            model.SetActive(true);
            var visual = model.GetComponentsInChildren<Renderer>(true);
            if (visual.Length > 0)
            {
                Bounds fit = VisibleBounds(visual);
                // Scales the model so its visible height equals markHeight, so a measured height
                // of 1.2 with a target of 2.4 doubles the scale. The bounds are then measured
                // again, and the model is shifted so the bottom centre of its visible box sits on
                // the mark's origin.
                if (fit.size.y > .01f) { model.transform.localScale *= markHeight / fit.size.y; fit = VisibleBounds(visual); Vector3 correction = new Vector3(mark.transform.position.x - fit.center.x, mark.transform.position.y - fit.min.y, mark.transform.position.z - fit.center.z); model.transform.position += correction; }
            }

            // The ray starts one unit above the player spawn point, or four units above the mark
            // when there is no spawn point.
            Vector3 origin = mark.transform.position; origin.y = elevator.playerSpawnPosition != null ? elevator.playerSpawnPosition.position.y + 1f : origin.y + 4f;
            int hitCount = UnityEngine.Physics.RaycastNonAlloc(origin, Vector3.down, floorHits, 12f, Physics.AllLayers, QueryTriggerInteraction.Ignore);
            float nearest = Mathf.Infinity;
            for (int index = 0; index < hitCount; index++)
            {
                var hit = floorHits[index];
                // Hits come back unordered, so only ever-nearer hits move the mark and the last
                // move is the nearest floor. Surfaces steeper than about 45 degrees (normal.y
                // below 0.7) are skipped, as are hits on the mark, players and interactables. The
                // Y offset and a 0.03 lift are added on top of the hit point.
                if (hit.normal.y < .7f || hit.distance >= nearest || hit.collider.transform.IsChildOf(mark.transform) ||
                    hit.collider.GetComponentInParent<PlayerController>() != null || hit.collider.GetComponentInParent<InteractableBase>() != null) continue;
                nearest = hit.distance;
                Vector3 grounded = mark.transform.position; grounded.y = hit.point.y + .03f + offset[1]; mark.transform.position = grounded;
            }

            // The world-space box is axis-aligned, so its eight corners are converted into the
            // mark's local space and enclosed. This keeps the collider covering the model when the
            // elevator is rotated, and the result is then padded by 0.2.
            Bounds final = VisibleBounds(visual);
            body.center = mark.transform.InverseTransformPoint(final.center);
            Bounds local = new Bounds(body.center, Vector3.zero);
            for (int corner = 0; corner < 8; corner++)
                local.Encapsulate(mark.transform.InverseTransformPoint(final.center + Vector3.Scale(final.extents,
                    new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1))));
            body.center = local.center; body.size = local.size + Vector3.one * 0.2f;
            plugin.Logger.LogInfo("Mark placed: visible bottom=" + final.min.y.ToString("0.00") + ", visible height=" + final.size.y.ToString("0.00") +
                ", full-body collider=" + body.size);

            // Keep the name above the visible shark.
            GameObject label = new GameObject("Mark name", typeof(TextMeshPro), typeof(MarkNameFacing)); label.transform.SetParent(mark.transform, false);
            // Sets the label 0.35 units above the top of the visible model.
            label.transform.position = new Vector3(final.center.x, final.max.y + .35f, final.center.z);
            var text = label.GetComponent<TextMeshPro>(); text.text = "MARK THE SHARK\n<size=65%>Loans • Debts • Questionable advice</size>"; text.fontSize = 2f;
            text.alignment = TextAlignmentOptions.Center; text.color = new Color(1f, .81f, .25f); text.rectTransform.sizeDelta = new Vector2(5f, 1f);
        }

        /// <summary>
        /// Returns the union of all renderer bounds, or a zero-sized default box at the world
        /// origin for an empty array.
        /// </summary>
        private static Bounds VisibleBounds(Renderer[] renderers)
        {
            bool first = true; Bounds result = default;
            foreach (var item in renderers) { Bounds bounds = item.bounds; if (first) { result = bounds; first = false; } else result.Encapsulate(bounds); }
            return result;
        }

        /// <summary>
        /// The point half a unit above the player's feet must lie inside the world box of the
        /// elevator's collider, and the player must be within 4.5 units of the mark's origin.
        /// </summary>
        internal bool Near(Vector3 player)
        {
            if (mark == null || elevator == null || !mark.activeInHierarchy) return false;
            Collider bounds = ElevatorBounds(elevator);
            if (bounds == null || !bounds.bounds.Contains(player + Vector3.up * .5f)) return false;
            return Vector3.Distance(player, mark.transform.position) <= 4.5f;
        }

        /// <summary>
        /// Destroying cacheRoot also removes the template, its child.
        /// </summary>
        public void Dispose()
        {
            if (mark != null) UnityEngine.Object.Destroy(mark);
            if (cacheRoot != null) UnityEngine.Object.Destroy(cacheRoot);
        }
    }

    internal sealed class MarkNameFacing : MonoBehaviour
    {
        /// <summary>
        /// Copies the camera's rotation so the text always lies parallel to the view.
        /// </summary>
        private void LateUpdate() { var camera = Camera.main; if (camera != null) transform.rotation = camera.transform.rotation; }
    }

    /// <summary>
    /// Only OnInteract acts; the hover flags are tracked, and the hold and server hooks do nothing.
    /// </summary>
    internal sealed class MarkInteractable : MonoBehaviour, IInteractable
    {
        public bool HoldInteract { get; set; }
        public float HoldDuration { get; set; } = .25f;
        public bool IsInteractable { get; set; } = true;
        public bool IsBeingHovered { get; set; }
        public bool IsBeingHold { get; set; }
        public bool MeetRequirements { get; set; } = true;
        public float HoldProgress { get; set; }
        public string TooltipMessage { get; set; } = "Press [E] to talk loans";
        public string InteractableName { get; set; } = "Mark The Shark";
        public CursorManager.CursorType CursorType { get; set; } = CursorManager.CursorType.Default;
        /// <summary>
        /// The empty accessors discard every handler, so subscribers are never called.
        /// </summary>
        public event Action<IInteractable> OnInteractableChanged { add { } remove { } }
        public void OnHover(PlayerInteract player) => IsBeingHovered = true;
        public void OnHoverExit(PlayerInteract player) => IsBeingHovered = false;
        public void OnHold(PlayerInteract player) { }
        public void OnHoldExit(PlayerInteract player) { }
        public void OnInteract(PlayerInteract player)
        {
            // Acts only for the local player, while input is on the World layer and the player is
            // inside the elevator near the mark.
            if (!player.isLocalPlayer || InputEvents.ActiveLayer != InputLayer.World || !Plugin.Instance.Visual.Near(player.transform.position)) return;
            Plugin.Instance.Menu.OpenUI();
        }
        public void ServerOnHover(PlayerInteract player) { }
        public void ServerOnHoverExit(PlayerInteract player) { }
        public void ServerOnHold(PlayerInteract player) { }
        public void ServerOnHoldExit(PlayerInteract player) { }
        public void ServerOnInteract(PlayerInteract player) { }
        public void RpcOnInteract(PlayerInteract player) { }
    }

}
