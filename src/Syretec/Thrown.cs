using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Syretec
{
    /// <summary>
    /// An item that can be thrown: flown by physics, or posed kinematically by the screen overlay. Place this on the
    /// prefab. While it flies its colliders ignore every die in play, and its first touch runs the landing hook once. It
    /// also carries the splat art the screen overlay shows when it lands.
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    public sealed class Thrown : MonoBehaviour
    {
        /// <summary>
        /// The body's renderers, hidden the moment it splats.
        /// </summary>
        [Tooltip("The body's renderers, hidden the moment it splats.")]
        [SerializeField]
        private Renderer[] bodyRenderers = Array.Empty<Renderer>();

        /// <summary>
        /// The squashed item, one per impact drawing (<see cref="ThrowSplatTimeline"/>), drawn over the juice.
        /// </summary>
        [Tooltip("The squashed item, one per impact drawing (ThrowSplatTimeline), drawn over the juice.")]
        [SerializeField]
        private Sprite[] squashFrames = Array.Empty<Sprite>();

        /// <summary>
        /// The juice, one per impact drawing, drawn under the squashed item.
        /// </summary>
        [Tooltip("The juice, one per impact drawing, drawn under the squashed item.")]
        [SerializeField]
        private Sprite[] juiceFrames = Array.Empty<Sprite>();

        /// <summary>
        /// Shared by every thrown item, so a die taking off can be kept clear of all items flying
        /// at that moment; an entry leaves when its item turns kinematic or is destroyed.
        /// </summary>
        private static readonly List<Thrown> InFlight = new();

        private Rigidbody body;
        private Action<Thrown, Hit> onFirstHit;

        /// <summary>The squashed art the screen's splat layers over the juice, one drawing per impact.</summary>
        public IReadOnlyList<Sprite> SquashFrames => squashFrames;

        /// <summary>The juice the screen's splat lays down, one drawing per impact.</summary>
        public IReadOnlyList<Sprite> JuiceFrames => juiceFrames;

        /// <summary>The body, cached on first use.</summary>
        public Rigidbody Body => body != null ? body : body = GetComponent<Rigidbody>();

        internal bool HasHit { get; private set; }

        /// <summary>
        /// One splat noise a throw, drawn at random from two. A run with no sound manager makes none rather than failing.
        /// </summary>
        public static void PlaySplatSound()
        {
            // Random.value is in [0, 1], so the two noises come up about equally.
            SoundEffectCommon key = UnityEngine.Random.value < 0.5f
                ? SoundEffectCommon.Prefab_Splat_A
                : SoundEffectCommon.Prefab_Splat_B;
            SoundEffectManager.Instance?.PlaySound(key.ToSoundEffectKey());
        }

        /// <summary>Turns physics on and throws it. <paramref name="firstHit"/> runs at most once, on the first surface it
        /// touches.</summary>
        public void Launch(
            Vector3 velocity,
            Vector3 angularVelocity,
            Action<Thrown, Hit> firstHit)
        {
            // Reset so a relaunched item can land again and run its new hook.
            HasHit = false;
            onFirstHit = firstHit;

            Rigidbody body = Body;
            body.isKinematic = false;
            body.useGravity = true;
            body.detectCollisions = true;
            body.linearVelocity = velocity;
            body.angularVelocity = angularVelocity;

            // Only dice already present are ignored here; a die that appears later is handled when
            // it calls IgnoreDie.
            foreach (DeterministicDice die in FindObjectsByType<DeterministicDice>(FindObjectsSortMode.None))
            {
                IgnoreCollisionsWith(die);
            }

            // Checked first so a second launch does not list the item twice.
            if (!InFlight.Contains(this))
            {
                InFlight.Add(this);
            }
        }

        /// <summary>A die calls this as it takes off, so a thrown item does not knock it off its line on the way over.</summary>
        public static void IgnoreDie(DeterministicDice die)
        {
            if (die == null)
            {
                return;
            }

            // Walked backwards so dropping destroyed entries keeps the remaining ones in place.
            for (int i = InFlight.Count - 1; i >= 0; i--)
            {
                if (InFlight[i] == null)
                {
                    InFlight.RemoveAt(i);
                    continue;
                }

                InFlight[i].IgnoreCollisionsWith(die);
            }
        }

        /// <summary>Freezes the body and stops it detecting collisions.</summary>
        public void MakeKinematic()
        {
            Rigidbody body = Body;
            if (!body.isKinematic)
            {
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }

            body.isKinematic = true;
            body.detectCollisions = false;

            InFlight.Remove(this);
        }

        private void IgnoreCollisionsWith(DeterministicDice die)
        {
            if (die == null)
            {
                return;
            }

            Collider[] dice = die.GetComponentsInChildren<Collider>();
            Collider[] colliders = GetComponentsInChildren<Collider>();
            foreach (Collider mine in colliders)
            {
                // Disabled colliders on either side are skipped and so are not excluded from
                // collisions.
                if (!mine.enabled)
                {
                    continue;
                }

                foreach (Collider diceCollider in dice)
                {
                    if (diceCollider.enabled)
                    {
                        Physics.IgnoreCollision(mine, diceCollider);
                    }
                }
            }
        }

        /// <summary>Hides the body's renderers without stopping it.</summary>
        public void HideBody()
        {
            foreach (Renderer renderer in bodyRenderers)
            {
                if (renderer != null)
                {
                    renderer.enabled = false;
                }
            }
        }

        /// <summary>
        /// Records the first touch: freezes and hides the body and runs the landing hook once. Returns false for any touch
        /// after that, or while the body is kinematic.
        /// </summary>
        internal bool RegisterHit(Hit hit)
        {
            if (HasHit || Body.isKinematic)
            {
                return false;
            }

            HasHit = true;
            MakeKinematic();
            HideBody();
            // The hook is taken and cleared before it runs, so a touch arriving during the hook
            // cannot run it again.
            Action<Thrown, Hit> firstHit = onFirstHit;
            onFirstHit = null;
            firstHit?.Invoke(this, hit);
            return true;
        }

        /// <summary>
        /// A collision's first contact point lands the throw.
        /// </summary>
        private void OnCollisionEnter(Collision collision)
        {
            if (collision.contactCount == 0)
            {
                return;
            }

            // Only the first contact counts; the rest of the collision's points are ignored.
            ContactPoint contact = collision.GetContact(0);
            RegisterHit(new Hit(contact.point, contact.normal, collision.collider));
        }

        private void OnDestroy()
        {
            // Drops the hook so no landing runs for a destroyed item, and takes it out of the
            // shared flying list.
            onFirstHit = null;
            InFlight.Remove(this);
        }

        /// <summary>The first surface a throw touches: where, which way it faces, and the collider it struck.</summary>
        public readonly struct Hit
        {
            public Hit(Vector3 point, Vector3 normal, Collider collider)
            {
                Point = point;
                Normal = normal;
                Collider = collider;
            }

            public Vector3 Point { get; }
            public Vector3 Normal { get; }
            public Collider Collider { get; }
        }
    }
}
