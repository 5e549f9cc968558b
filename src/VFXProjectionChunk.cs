/*
 * Serializable record of one chunk: its center, and the slice of global instance indices a graph
 * draws, from StartProjectionIndex for InstancesCount entries. Private serialized fields let
 * JsonUtility round-trip it while the properties stay read-only.
 */
using System;
using UnityEngine;

[Serializable]
public sealed class VFXProjectionChunk
{
    public Vector3 Center => _center;
    [SerializeField] private Vector3 _center;

    public int StartProjectionIndex => _startProjectionIndex;
    [SerializeField] private int _startProjectionIndex;

    public int InstancesCount => _instancesCount;
    [SerializeField] private int _instancesCount;

    public VFXProjectionChunk(Vector3 center, int startProjectionIndex, int instancesCount)
    {
        _center = center;
        _startProjectionIndex = startProjectionIndex;
        _instancesCount = instancesCount;
    }
}
