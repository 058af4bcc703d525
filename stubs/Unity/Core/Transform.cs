/*
 * Stand-in for UnityEngine.Transform: a real hierarchy with local pose (position, rotation,
 * scale) and world pose derived through the parents' matrices. The hierarchy state lives in a
 * Node shared by every wrapper of the same transform: the protected Transform(IntPtr) ctor
 * attaches a wrapper (e.g. UI's `new RectTransform(transform.Pointer)`) to the original's Node.
 * A RectTransform added to a GameObject takes over its Transform's Node (as in Unity).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class Transform : Component, IEnumerable
    {
        internal sealed class Node
        {
            public Transform owner;
            public Node parent;
            public readonly List<Node> children = new List<Node>();
            public Vector3 localPosition;
            public Quaternion localRotation = Quaternion.identity;
            public Vector3 localScale = Vector3.one;
        }

        internal Node node;

        public Transform()
        {
            node = new Node { owner = this };
        }

        protected Transform(IntPtr pointer) : base(pointer)
        {
            node = (core.primary as Transform)?.node ?? new Node { owner = this };
        }

        internal IEnumerable<Transform> Children => node.children.Select(n => n.owner);

        internal void AdoptHierarchy(Transform old)
        {
            node = old.node;
            node.owner = this;
        }

        internal void NewHierarchy(Transform source)
        {
            node = new Node
            {
                owner = this,
                localPosition = source.node.localPosition,
                localRotation = source.node.localRotation,
                localScale = source.node.localScale
            };
        }

        internal void Detach()
        {
            node.parent?.children.Remove(node);
            node.parent = null;
        }

        public Transform parent
        {
            get => node.parent?.owner;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                var n = node;
                while (n.parent != null) n = n.parent;
                return n.owner;
            }
        }

        public int childCount => node.children.Count;

        public Transform GetChild(int index) => node.children[index].owner;

        /// <summary>
        /// A root transform always gives 0 here, whereas Unity gives its index among the scene's
        /// root objects.
        /// </summary>
        public int GetSiblingIndex() => node.parent?.children.IndexOf(node) ?? 0;

        public void SetSiblingIndex(int index)
        {
            if (node.parent == null) return;
            var siblings = node.parent.children;
            siblings.Remove(node);
            siblings.Insert(Math.Clamp(index, 0, siblings.Count), node);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();

        public bool IsChildOf(Transform parent)
        {
            if (parent is null) return false;
            for (var n = node; n != null; n = n.parent)
            {
                if (n == parent.node) return true;
            }
            return false;
        }

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent != null && parent.IsChildOf(this)) return;
            Vector3 position = this.position, scale = lossyScale;
            Quaternion rotation = this.rotation;
            Detach();
            if (parent != null)
            {
                node.parent = parent.node;
                parent.node.children.Add(node);
            }
            if (worldPositionStays)
            {
                this.position = position;
                this.rotation = rotation;
                Vector3 parentScale = parent != null ? parent.lossyScale : Vector3.one;
                node.localScale = new Vector3(Div(scale.x, parentScale.x), Div(scale.y, parentScale.y), Div(scale.z, parentScale.z));
            }
            if (gameObject != null) EngineLoop.RefreshHierarchy(gameObject);
        }

        private static float Div(float a, float b) => b == 0f ? a : a / b;

        public Transform Find(string n)
        {
            var current = this;
            foreach (var part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                current = current.Children.FirstOrDefault(c => c.name == part);
                if (current == null) return null;
            }
            return current;
        }

        public Vector3 localPosition
        {
            get => node.localPosition;
            set => node.localPosition = value;
        }

        public Quaternion localRotation
        {
            get => node.localRotation;
            set => node.localRotation = value.normalized;
        }

        public Vector3 localScale
        {
            get => node.localScale;
            set => node.localScale = value;
        }

        public Vector3 position
        {
            get => parent == null ? node.localPosition : parent.localToWorldMatrix.MultiplyPoint3x4(node.localPosition);
            set => node.localPosition = parent == null ? value : parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => parent == null ? node.localRotation : (parent.rotation * node.localRotation).normalized;
            set => node.localRotation = (parent == null ? value : Quaternion.Inverse(parent.rotation) * value).normalized;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 lossyScale => parent == null ? node.localScale : Vector3.Scale(parent.lossyScale, node.localScale);

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 right => rotation * Vector3.right;

        public Vector3 up => rotation * Vector3.up;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(node.localPosition, node.localRotation, node.localScale);
                return parent == null ? local : parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation)
        {
            node.localPosition = localPosition;
            node.localRotation = localRotation.normalized;
        }

        public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);

        public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

    }
}
