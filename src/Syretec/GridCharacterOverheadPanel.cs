using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using Syretec.Dungeon;

namespace Syretec
{
    /// <summary>
    /// Dungeon overhead stack view: health bar, status-ailment icons and attached banners. It is faced to the camera
    /// by <see cref="GridCameraFacer"/> and nudged aside by <see cref="GridOverheadStackAvoidanceSystem"/>. Banners
    /// attach via <see cref="AttachBanner"/>.
    /// </summary>
    public class GridCharacterOverheadPanel : MonoBehaviour, GridCharacterStatsBinder.IOverheadPanel
    {
        [SerializeField] private GridCameraFacer cameraFacer;
        [SerializeField] private HealthBarUI healthBar;
        [SerializeField] private UnityEngine.UI.GridLayoutGroup statusAilmentGrid;
        [SerializeField] private CombatantStatusAilmentUI statusAilmentPrefab;
        private CombatantStatusAilmentGridPresenter statusAilmentGridPresenter;
        private readonly List<UnityEngine.Transform> attachedBanners = new List<UnityEngine.Transform>(2);
        /// <summary>Speed (world units/sec) at which the stack slides towards its sideways avoidance offset.</summary>
        internal const float AvoidanceSlideSpeed = 3f;
        
        private Vector3 authoredLocalPosition;
        private float currentAvoidanceOffset;
        private UnityEngine.Vector3 characterOffset;
        private float headFollowOffset;
        
        // ── Canvas group carrying the combined cover and occlusion alpha; added only once it is needed ──
        private CanvasGroup stackGroup;

        // ── Occlusion fade, multiplied with the cover alpha ──
        private float occlusionAlpha = 1f;
        private float coverAlpha = 1f;
        private Tween occlusionFade;

        private void Awake()
        {
            // The final true is passed straight to the presenter; its meaning lies in that type.
            statusAilmentGridPresenter = new CombatantStatusAilmentGridPresenter(this,
                statusAilmentGrid,  statusAilmentPrefab, true);

            // The stack starts hidden.
            if (healthBar != null)
                healthBar.FadeOut(0f, 0f);
            statusAilmentGridPresenter.HideGrid();

            // Captured after any scene placement and before avoidance moves the stack. Offsets and
            // avoidance resets measure from this rest position.
            authoredLocalPosition = transform.localPosition;

            // Render the stack on top in world space.
            WorldUIAlwaysOnTop.Apply(gameObject);
        }
        
        private void OnEnable()
        {
            // Registration follows enable state, so a disabled stack takes no part in avoidance
            // and receives no offset calls.
            GridOverheadStackAvoidanceSystem.Register(this);
        }

        private void OnDisable()
        {
            GridOverheadStackAvoidanceSystem.Unregister(this);
        }

        public void SetBillboardCamera(UnityEngine.Camera billboardCamera)
        {
            if (cameraFacer != null && billboardCamera != null)       
                cameraFacer.Initialize(billboardCamera);
        }

        /// <summary>
        /// Parents a banner under this stack as its first sibling, keeping its local pose, and renders it on top in
        /// world space.
        /// </summary>
        public void AttachBanner(UnityEngine.Transform banner)
        {
            if (banner == null)
                return;

            // Passing false keeps the banner's local position, rotation and scale, so it keeps its
            // authored pose under the stack.
            banner.SetParent(transform, false);
            // As first sibling the banner is laid out and drawn before the health bar and status
            // icons.
            banner.SetAsFirstSibling();
            // The list keeps every banner ever attached. Destroyed entries are dropped only in
            // TryGetBannerFootprint.
            attachedBanners.Add(banner);
            // Banners are added after Awake, so the always-on pass has already run for the stack root.
            WorldUIAlwaysOnTop.Apply(banner.gameObject);
        }

        /// <summary>
        /// Adds this stack's attached banners that are still alive and active to <paramref name="into"/>.
        /// Nothing is added while the stack is nearly faded out.
        /// </summary>
        public void CollectLiveBanners(List<RectTransform> into)
        {
            // A nearly transparent stack no longer reserves any screen space for its banners.
            if (StackAlpha < 0.1f)
                return;

            foreach (Transform banner in attachedBanners)
            {
                // The rt != null test uses Unity's null check, so a destroyed banner still held in
                // the list is skipped here.
                if (banner is RectTransform rt && rt != null && rt.gameObject.activeInHierarchy)
                    into.Add(rt);
            }
        }

        /// <summary>The stack's health-bar widget.</summary>
        public HealthBarUI HealthBar => healthBar;

        /// <summary>
        /// Null when no grid is wired or its transform is not a RectTransform.
        /// </summary>
        public RectTransform StatusIconRow => statusAilmentGrid != null ? statusAilmentGrid.transform as RectTransform : null;
        
        /// <summary>
        /// Combined alpha of cover and occlusion that the whole stack (health bar, status icons and banners)
        /// fades by; 1 while no canvas group has been added.
        /// </summary>
        public float StackAlpha => stackGroup != null ? stackGroup.alpha : 1f;

        /// <summary>
        /// Cover alpha (e.g. fog of war), multiplied with the occlusion alpha onto the whole stack.
        /// </summary>
        public float CoverAlpha
        {
            get => coverAlpha;
            set
            {
                coverAlpha = value;
                // Cover changes apply immediately and are not tweened. Only the occlusion factor
                // fades.
                ApplyStackAlpha();
            }
        }

        /// <summary>Fades the occlusion factor of the whole stack (see <see cref="CoverAlpha"/> for the other factor) towards <paramref name="alpha"/>.</summary>
        public void SetOcclusionAlpha(float alpha, float duration)
        {
            // Killing the running fade first keeps its setter from overwriting the new target on a
            // later frame.
            occlusionFade?.Kill();
            occlusionFade = null;

            // A near-zero duration or an unchanged value is applied directly without starting a
            // tween.
            if (duration < 0.0001f || Mathf.Approximately(occlusionAlpha, alpha))
            {
                occlusionAlpha = alpha;
                ApplyStackAlpha();
                return;
            }
            
            // The tween drives the field, not the canvas group, so a cover change during the fade
            // is still multiplied in on every step.
            occlusionFade = DOTween.To(() => occlusionAlpha, a =>
                {
                    occlusionAlpha = a;
                    ApplyStackAlpha();
                }, alpha, duration)
                .SetTarget(this)
                .SetLink(gameObject);
        }

        /// <summary>
        /// Composes the cover alpha and the occlusion alpha onto the whole stack. The stack's own
        /// <see cref="CanvasGroup"/> is only added once the combined alpha drops below 1.
        /// </summary>
        private void ApplyStackAlpha()
        {
            // Example: cover 0.5 and occlusion 0.4 give a stack alpha of 0.2.
            float alpha = occlusionAlpha * coverAlpha;

            if (stackGroup == null)
            {
                // While everything stays fully opaque, no CanvasGroup is created at all.
                if (alpha >= 1f)
                    return;

                // Once added, the group is kept even after alpha returns to 1.
                stackGroup = gameObject.AddComponent<CanvasGroup>();
                stackGroup.interactable = false;
                // The group never blocks raycasts, so the overhead stack cannot swallow clicks
                // meant for the world behind it.
                stackGroup.blocksRaycasts = false;
            }

            stackGroup.alpha = alpha;
        }

        /// <summary>For EditMode tests — wire a health bar in place of the serialized slot.</summary>
        internal void SetHealthBarForTests(HealthBarUI bar) => healthBar = bar;

        public void UpdateHealth(int hp, int maxHp, bool animate = true)
        {
            if (healthBar != null)
                healthBar.UpdateFromHp(hp, maxHp, animate);
        }

        public void RebuildStatusAilmentGrid(CombatantModel model)
        {
            statusAilmentGridPresenter?.RebuildFromModel(model);

            if (statusAilmentGrid != null)
                WorldUIAlwaysOnTop.Apply(statusAilmentGrid.gameObject);
        }

        /// <summary>
        /// Moves the stack and its authored rest position by the change in <paramref name="offset"/> and remembers
        /// it, so any current avoidance displacement is kept on top of the new base position.
        /// </summary>
        public void SetCharacterOffset(Vector3 offset)
        {
            Vector3 delta = offset - characterOffset;
            // Tiny changes are ignored so repeated calls with the same offset do not drift the
            // position through float error.
            if (delta.sqrMagnitude < 0.0000001f)
                return;

            // Both the live position and the rest position move by the delta. The avoidance
            // displacement between them therefore survives the change.
            characterOffset = offset;
            transform.localPosition += delta;
            authoredLocalPosition += delta;
        }

        /// <summary>
        /// Moves the stack and its authored rest position up by the change in the head-follow
        /// <paramref name="offset"/> (e.g. headgear added or removed) and remembers it.
        /// </summary>
        public void SetHeadFollowOffset(float offset)
        {
            float delta = offset - headFollowOffset;
            if (Mathf.Abs(delta) < 0.0001f)
                return;

            headFollowOffset = offset;
            // Example: headgear moving the offset from 0.2 to 0.5 lifts the stack by 0.3.
            transform.localPosition += Vector3.up * delta;
            authoredLocalPosition += Vector3.up * delta;
        }

        /// <summary>
        /// Snaps the stack back to its authored rest position when an avoidance offset is active.
        /// </summary>
        public void ResetAvoidanceDisplacement()
        {
            if (Mathf.Approximately(currentAvoidanceOffset, 0f))
                return;

            // Only the position is restored. currentAvoidanceOffset is left as it is.
            transform.localPosition = authoredLocalPosition;
        }

        /// <summary>
        /// Footprint of this stack's active banners in the camera-facing plane — bounds of every attached banner's
        /// world corners, expressed in plane coordinates via <paramref name="planeRight"/> and
        /// <paramref name="planeUp"/>. Returns <c>false</c> (and a default rect) when there are no active banners.
        /// </summary>
        public bool TryGetBannerFootprint(Vector3 planeRight, Vector3 planeUp, out Rect footprint)
        {
            // Destroyed banners are pruned here so the foreach below never dereferences a
            // destroyed Transform.
            attachedBanners.RemoveAll(banner => banner == 
                                                null);

            // Sentinels: any real corner replaces them, and they are unused when no banner counts.
            float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
            bool any = false;
            // Allocated on every call, because GetWorldCorners needs a four-element array to fill.
            Vector3[] corners = new Vector3[4];

            foreach (Transform banner in attachedBanners)
            {
                if (!banner.gameObject.activeInHierarchy || banner is not RectTransform rect)
                    continue;

                rect.GetWorldCorners(corners);   // bottom-left, top-left, top-right, bottom-right (world)
                foreach (Vector3 corner in corners)
                {
                    // Projecting onto the plane axes gives coordinates in the camera-facing plane.
                    // The axes are expected to be perpendicular for the result to be a plain rect.
                    float a = Vector3.Dot(corner, planeRight);
                    float b = Vector3.Dot(corner, planeUp);
                    if (a < minX) minX = a;
                    if (a > maxX) maxX = a;
                    if (b < minY) minY = b;
                    if (b > maxY) maxY = b;
                }

                any = true;
            }

            footprint = !any ? new Rect()
                : Rect.MinMaxRect(minX, minY, maxX, maxY);
            return any;
        }

        /// <summary>
        /// Called every frame by <see cref="GridOverheadStackAvoidanceSystem"/> with this frame's target offset.
        /// Moves the current offset towards it at a constant speed and shifts the stack along its right axis by
        /// the current offset.
        /// </summary>
        public void ApplyAvoidanceOffset(float targetOffset, float deltaTime)
        {
            // The offset moves at most AvoidanceSlideSpeed times deltaTime per call. For example,
            // at 3 units/s and 0.02 s it moves 0.06 toward the target.
            currentAvoidanceOffset = Mathf.MoveTowards(currentAvoidanceOffset, targetOffset, AvoidanceSlideSpeed * deltaTime);
            if (Mathf.Approximately(currentAvoidanceOffset, 0f))
                return;

            // The stack moves in world space along its own right axis, which the camera facer
            // keeps turned to the camera.
            transform.position += transform.right * currentAvoidanceOffset;
        }

        public void TestSettingHealthBar(float setHealthToValue)
        {
            // The value is treated as a percentage of a fixed max of 100 and rounded to the
            // nearest integer.
            UpdateHealth((int)Mathf.Round(setHealthToValue), 100);
        }
    }
}
