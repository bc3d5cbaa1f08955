// Stand-in for the VR game's Il2CppSLZ.Marrow types: the player rig with its physics rig, hands, controllers
// whose input the host sets each frame, grips, entities, the pool, NPC markers, health and attacks. Beyond a
// hand keeping what it holds in place, nothing here simulates the game; these hold what the mod reads and writes.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public class RigManager : MonoBehaviour
    {
        public enum BodyState { Standing, Ragdoll }

        public PhysicsRig physicsRig;
        public BodyState bodyState { get; private set; }

        public void SwitchBodyState(BodyState state) => bodyState = state;

        /// <summary>
        /// Moves the whole rig so that its feet stand on the position.
        /// </summary>
        public void Teleport(Vector3 feetPosition, bool zeroVelocity)
        {
            Vector3 feet = physicsRig is not null && physicsRig._feetRb is not null ? physicsRig._feetRb.position : transform.position;
            transform.position += feetPosition - feet;
        }
    }

    public class PhysicsRig : MonoBehaviour
    {
        public Rigidbody _feetRb;
        public Transform m_head;
        public Hand leftHand;
        public Hand rightHand;
    }

    /// <summary>
    /// Input of one controller. The host sets the fields for a frame; a button is down in the frame in which it
    /// became held.
    /// </summary>
    public class BaseController : MonoBehaviour
    {
        public bool bButton;
        public bool primaryInteractionButton;
        public float gripForce;
        public Vector3 velocity;
        private bool _bButtonBefore;
        private bool _primaryBefore;

        public bool GetBButton() => bButton;
        public bool GetBButtonDown() => bButton && !_bButtonBefore;
        public bool GetPrimaryInteractionButtonDown() => primaryInteractionButton && !_primaryBefore;
        public float GetGripForce() => gripForce;
        public Vector3 GetRelativeVelocityInWorld() => velocity;

        private void LateUpdate()
        {
            _bButtonBefore = bButton;
            _primaryBefore = primaryInteractionButton;
        }
    }

    /// <summary>
    /// A hand holds an object by its grip (the first one in it or above it) and keeps its body where it was
    /// taken, as the game's grab joint does.
    /// </summary>
    public class Hand : MonoBehaviour
    {
        public BaseController controller;
        public GameObject m_CurrentAttachedGO;
        private Rigidbody _heldBody;
        private Vector3 _heldOffset;

        public Grip AttachedReceiver { get; private set; }

        public void AttachObject(GameObject target)
        {
            DetachObject();
            m_CurrentAttachedGO = target;
            AttachedReceiver = target.GetComponentInChildren<Grip>(true) ?? target.GetComponentInParent<Grip>();
            AttachedReceiver?.attachedHands.Add(this);
            _heldBody = target.GetComponentInParent<Rigidbody>() ?? target.GetComponentInChildren<Rigidbody>(true);
            if (_heldBody is not null) _heldOffset = transform.InverseTransformPoint(_heldBody.position);
        }

        private void FixedUpdate()
        {
            if (m_CurrentAttachedGO is null || !_heldBody || _heldBody.isKinematic) return;
            _heldBody.position = transform.TransformPoint(_heldOffset);
            _heldBody.velocity = controller is null ? Vector3.zero : controller.velocity;
        }

        public void DetachObject()
        {
            AttachedReceiver?.attachedHands.Remove(this);
            AttachedReceiver = null;
            m_CurrentAttachedGO = null;
            _heldBody = null;
        }

        public void DetachJoint(bool forced, Grip grip) { }

        public void DetachIgnoreBodyJoints() { }
    }

    public class Grip : MonoBehaviour
    {
        public readonly List<Hand> attachedHands = new List<Hand>();
        public bool interactable = true;

        public void TryDetach(Hand hand)
        {
            if (ReferenceEquals(hand.AttachedReceiver, this)) hand.DetachObject();
        }

        public void DisableInteraction() => interactable = false;
        public void EnableInteraction() => interactable = true;
    }

    public class SphereGrip : Grip
    {
        public bool autoConfigure;
        public bool isThrowable;
        public float radius;
        public float _maxRadius;
        public Transform targetTransform;
        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Collider> gripColliders;
        public Interaction.MarrowEntity entity;

        public void SetEntity(Interaction.MarrowEntity marrowEntity) => entity = marrowEntity;
        public void GetSubColliders() { }
    }

    public class InteractableHost : MonoBehaviour
    {
        public void DecorateHostOnChildGrips(Transform root) { }
        public void EnableInteraction() { }
    }

    public class TriggerRefProxy : MonoBehaviour
    {
        public GameObject root;
    }

    public class Player_Health : MonoBehaviour
    {
        public int playerDeathSaves;
        public bool regenerating;
        public bool isInstaDying;
        public float curr_Health = 10f;
        public bool deathIsImminent;

        public void UpdateHealth(float change) => curr_Health += change;
        public void ShowHealthInstaDeathMode() { }
        public void ToggleInstantDeathMode(bool enabled) => isInstaDying = enabled;
        public void TAKEDAMAGE(float damage) => curr_Health -= damage;
        public void ApplyKillDamage() => curr_Health = 0f;
        public void Dying(float damage) => deathIsImminent = true;
        public void Death() => curr_Health = 0f;
    }
}

namespace Il2CppSLZ.Marrow.AI
{
    public class AIBrain : MonoBehaviour { }
}

namespace Il2CppSLZ.Marrow.PuppetMasta
{
    public class PuppetMaster : MonoBehaviour { }
}

namespace Il2CppSLZ.Marrow.Interaction
{
    public class MarrowEntity : MonoBehaviour { }
}

namespace Il2CppSLZ.Marrow.Pool
{
    public class Poolee : MonoBehaviour
    {
        public void Despawn() => Destroy(gameObject);
    }
}

namespace Il2CppSLZ.Marrow.Data
{
    public class Spawnable
    {
        public string barcode;
    }
}

namespace Il2CppSLZ.Marrow.Combat
{
    public enum AttackType { None, Piercing }

    public struct Attack
    {
        public float damage;
        public AttackType attackType;
        public Vector3 origin;
        public Vector3 direction;
        public Vector3 normal;
        public Collider collider;
        public TriggerRefProxy proxy;
    }
}
