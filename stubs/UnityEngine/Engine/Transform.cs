// Stand-in for Unity (headless .NET build): not the engine. Transform hierarchy with local and world poses.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Position, rotation et échelle locales par rapport au parent ; les valeurs du monde en sont
    /// déduites à chaque lecture et reconverties en local à chaque écriture.
    /// </summary>
    public class Transform : Component
    {
        Vector3 _localPosition;
        Quaternion _localRotation = Quaternion.identity;
        Vector3 _localScale = Vector3.one;
        internal Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();

        internal Transform()
        {
        }

        public Transform parent => _parent;

        public Vector3 localPosition
        {
            get => _localPosition;
            set => _localPosition = value;
        }

        public Quaternion localRotation
        {
            get => _localRotation;
            set => _localRotation = value;
        }

        public Vector3 localScale
        {
            get => _localScale;
            set => _localScale = value;
        }

        public Vector3 position
        {
            get => _parent is null ? _localPosition : _parent.localToWorldMatrix.MultiplyPoint3x4(_localPosition);
            set => _localPosition = _parent is null ? value : _parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => _parent is null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        /// Parent scales times the local one, axis by axis (exact without rotated, non-uniform parents).
        public Vector3 lossyScale
        {
            get
            {
                if (_parent is null) return _localScale;
                var p = _parent.lossyScale;
                return new Vector3(p.x * _localScale.x, p.y * _localScale.y, p.z * _localScale.z);
            }
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(_localPosition, _localRotation, _localScale);
                return _parent is null ? local : _parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation)
        {
            _localPosition = localPosition;
            _localRotation = localRotation;
        }

        /// True for this transform itself and for any of its descendants of parent.
        public bool IsChildOf(Transform parent)
        {
            for (var t = this; !(t is null); t = t._parent)
                if (ReferenceEquals(t, parent)) return true;
            return false;
        }

        /// <summary>Change de parent ; avec worldPositionStays, la pose du monde est gardée et les
        /// valeurs locales recalculées. L'état actif de la hiérarchie suit le nouveau parent.</summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            var worldPosition = position;
            var worldRotation = rotation;
            var worldScale = lossyScale;
            _parent?._children.Remove(this);
            _parent = parent;
            parent?._children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                var p = parent is null ? Vector3.one : parent.lossyScale;
                _localScale = new Vector3(Divide(worldScale.x, p.x), Divide(worldScale.y, p.y), Divide(worldScale.z, p.z));
            }
            _gameObject.RefreshActive();
        }

        static float Divide(float a, float b) => b == 0f ? 0f : a / b;
    }
}
