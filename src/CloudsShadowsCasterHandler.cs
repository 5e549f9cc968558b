/*
 * Makes this object follow the camera on the X and Z axes, keeping the horizontal offset measured
 * at Awake and leaving its own height unchanged.
 */
using UnityEngine;

public sealed class CloudsShadowsCasterHandler : MonoBehaviour
{
    [SerializeField] private Camera _boundToCamera;

    private Vector3 _offset;
    
    private void Awake()
    {
        _offset = transform.position - _boundToCamera.transform.position;
    }

    private void Update()
    {
        Vector3 cameraPosition = _boundToCamera.transform.position;
        transform.position = new Vector3(cameraPosition.x + _offset.x, transform.position.y, cameraPosition.z + _offset.z);
    }
}
