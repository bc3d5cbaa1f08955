using System;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;

namespace TimeStopPublic;

/// <summary>
/// Watches a thrown Spin prop. Each collision within the window goes to TryApplySpinThrownImpact, and the
/// first one that lifts something closes the window, so one throw lifts once.
/// </summary>
[RegisterTypeInIl2Cpp]
public sealed class SpinThrownImpactRelay : MonoBehaviour
{
    private Rigidbody? _body;
    private float _npcHeight;
    private float _playerHeight;
    private float _activeUntil = -1f;

    public SpinThrownImpactRelay(IntPtr pointer) : base(pointer) { }

    public void Initialize(Rigidbody body, float npcHeight, float playerHeight, float seconds)
    {
        _body = body;
        _npcHeight = npcHeight;
        _playerHeight = playerHeight;
        _activeUntil = Time.realtimeSinceStartup + seconds;
    }

    private void OnCollisionEnter(Collision collision)
    {
        if (_body is null || Time.realtimeSinceStartup > _activeUntil || TimeStopPublicMod.Instance is null) return;
        if (TimeStopPublicMod.Instance.TryApplySpinThrownImpact(_body, collision, _npcHeight, _playerHeight)) _activeUntil = -1f;
    }
}

/// <summary>
/// Reports each collision of a body of the spun local player.
/// </summary>
[RegisterTypeInIl2Cpp]
public sealed class SpinRagdollContactRelay : MonoBehaviour
{
    public SpinRagdollContactRelay(IntPtr pointer) : base(pointer) { }

    private void OnCollisionEnter(Collision collision) => TimeStopPublicMod.Instance?.NotifyLocalSpinContact(collision);
}

/// <summary>
/// Reports each collision of a released knife with its launch direction and speed.
/// </summary>
[RegisterTypeInIl2Cpp]
public sealed class PublicKnifeDamageRelay : MonoBehaviour
{
    private Rigidbody? _body;
    private Vector3 _direction;
    private float _speed;

    public PublicKnifeDamageRelay(IntPtr pointer) : base(pointer) { }

    public void Initialize(Rigidbody body, Vector3 direction, float speed)
    {
        _body = body;
        _direction = direction;
        _speed = speed;
    }

    private void OnCollisionEnter(Collision collision) => TimeStopPublicMod.Instance?.DamagePlayerWithPublicKnife(_body, collision, _direction, _speed);
}

/// <summary>
/// Blinks a remote player's renderers for a moment, gives each its own enabled flag back, then removes itself.
/// </summary>
[RegisterTypeInIl2Cpp]
public sealed class RemoteDodgeFlash : MonoBehaviour
{
    private const float FlashDuration = .35f;
    private const float BlinkInterval = .05f;
    private readonly List<Renderer> _renderers = [];
    private readonly List<bool> _enabled = [];
    private float _startedAt;

    public RemoteDodgeFlash(IntPtr pointer) : base(pointer) { }

    public void Initialize(List<Renderer> renderers)
    {
        _startedAt = Time.realtimeSinceStartup;
        foreach (Renderer renderer in renderers)
        {
            _renderers.Add(renderer);
            _enabled.Add(renderer.enabled);
        }
    }

    private void Update()
    {
        float elapsed = Time.realtimeSinceStartup - _startedAt;
        bool done = elapsed >= FlashDuration;
        bool shown = (int)(elapsed / BlinkInterval) % 2 == 1;
        for (int i = 0; i < _renderers.Count; i++)
            if (_renderers[i] is not null) _renderers[i].enabled = done ? _enabled[i] : shown && _enabled[i];
        if (done) Destroy(gameObject);
    }
}

/// <summary>
/// Fades the dodge clone out, then destroys the clone, its material and its baked meshes.
/// </summary>
[RegisterTypeInIl2Cpp]
public sealed class DodgeAttackerCloneFade : MonoBehaviour
{
    private const float FadeDuration = .6f;
    private Material? _material;
    private readonly List<Mesh> _meshes = [];
    private float _startAlpha;
    private float _startedAt;

    public DodgeAttackerCloneFade(IntPtr pointer) : base(pointer) { }

    public void Initialize(Material material, List<Mesh> meshes)
    {
        _material = material;
        _meshes.AddRange(meshes);
        _startAlpha = material.color.a;
        _startedAt = Time.realtimeSinceStartup;
    }

    private void Update()
    {
        if (_material is null) return;
        float progress = Mathf.Clamp01((Time.realtimeSinceStartup - _startedAt) / FadeDuration);
        Color color = _material.color;
        color.a = _startAlpha * (1f - progress);
        _material.color = color;
        if (_material.HasProperty("_BaseColor")) _material.SetColor("_BaseColor", color);
        if (progress < 1f) return;
        foreach (Mesh mesh in _meshes) if (mesh is not null) Destroy(mesh);
        Destroy(_material);
        _material = null;
        Destroy(gameObject);
    }
}

/// <summary>
/// The stop's sphere: it grows from nothing to the radius, then shrinks back, closing on the return target
/// when there is one, and removes itself.
/// </summary>
[RegisterTypeInIl2Cpp]
public sealed class RadiusWaveEffect : MonoBehaviour
{
    private float _radius;
    private Transform? _returnTarget;
    private float _outward;
    private float _inward;
    private Vector3 _center;
    private float _startedAt;

    public RadiusWaveEffect(IntPtr pointer) : base(pointer) { }

    public void Initialize(float radius, Transform? returnTarget, float outward, float inward)
    {
        _radius = radius;
        _returnTarget = returnTarget;
        _outward = outward;
        _inward = inward;
        _center = transform.position;
        _startedAt = Time.realtimeSinceStartup;
        transform.localScale = Vector3.zero;
    }

    private void Update()
    {
        float elapsed = Time.realtimeSinceStartup - _startedAt;
        float size;
        if (elapsed < _outward) size = elapsed / _outward;
        else
        {
            float back = Mathf.Clamp01((elapsed - _outward) / _inward);
            size = 1f - back;
            if (_returnTarget is not null) transform.position = Vector3.Lerp(_center, _returnTarget.position, back);
        }
        transform.localScale = Vector3.one * (2f * _radius * size);
        if (elapsed >= _outward + _inward) Destroy(gameObject);
    }
}
