/*
 * Gives every effect component shared behaviour. At Awake it records its local position, takes the
 * first material of an attached MeshRenderer if there is one, and then runs the subclass hook.
 * Each frame it drifts along a direction. Subclasses override Play, Show and Hide, and Hide puts
 * the object back at the recorded position before deactivating it.
 */
using System.Linq;
using UnityEngine;

    public class BaseVFX : MonoBehaviour
    {
        protected Material _material;
        
        [SerializeField] protected Vector3 _direction;
        [SerializeField] protected float _velocity;

        private static readonly int WorldPosition = Shader.PropertyToID("_WorldPosition");

        private Vector3 _originalPosition;
        
        [SerializeField] protected float _playDelay;
        protected virtual void OnAwake() {}
        
        private void Awake()
        {
            _originalPosition = transform.localPosition;
            TryCreateMaterialInstance();
            OnAwake();
        }
        
        private void Update()
        {
            // A zero direction normalizes to zero, so the effect stays put; _velocity is in units
            // per second.
            transform.position += _direction.normalized * (_velocity * Time.deltaTime);
        }

        protected virtual void TryCreateMaterialInstance()
        {
            MeshRenderer meshRenderer = GetComponent<MeshRenderer>();
            if (meshRenderer == null) return;
            
            _material = meshRenderer.materials.First();
        }

        public virtual void Play() {}

        protected virtual void Hide()
        {
            transform.localPosition = _originalPosition;
            gameObject.SetActive(false);
        }
        
        protected virtual void Show()
        {
            gameObject.SetActive(true);
        }

        public virtual void PassWorldPositionToMaterial(Vector3 position)
        {
            _material.SetVector(WorldPosition, position);
        }
    }
