/*
 * Adapts a ParticleSystem to the effect base class: Play starts the particle system, and the
 * material comes from its renderer.
 */
using UnityEngine;

public sealed class ParticleSystemVFX : BaseVFX
{
    [SerializeField] private ParticleSystem _particleSystem;
    
    public override void Play()
    {
        _particleSystem.Play();
    }

    protected override void TryCreateMaterialInstance()
    {
        _material = _particleSystem.GetComponent<ParticleSystemRenderer>().material;
    }
}
