/*
 * Mirrors the main camera's image left to right by applying a flipped projection matrix each
 * frame, and inverts culling while rendering. Attach must put the component on the main camera,
 * where Unity calls these per-camera callbacks.
 */
using UnityEngine;

namespace GOIMod.Mirror.Plugin
{
    public class MirrorPlugin : MonoBehaviour
    {
        private Matrix4x4 mat;

        private void Start()
        {
            // Negating x flips the image; the matrix is captured once, so later field-of-view or
            // aspect changes are lost.
            mat = Camera.main.projectionMatrix * Matrix4x4.Scale(new Vector3(-1f, 1f, 1f));
        }

        private void OnPreCull()
        {
            Camera.main.ResetWorldToCameraMatrix();
            Camera.main.ResetProjectionMatrix();
            Camera.main.projectionMatrix = mat;
        }

        private void OnPreRender()
        {
            // The flip reverses triangle winding, so without this front faces would be culled.
            GL.invertCulling = true;
        }

        private void OnPostRender()
        {
            GL.invertCulling = false;
        }

        public static void Attach()
        {
            var mirror = Camera.main.gameObject.GetComponent<MirrorPlugin>();
            // Keeps repeated calls from stacking duplicate components.
            if (mirror == null)
            {
                Camera.main.gameObject.AddComponent<MirrorPlugin>();
            }
        }
    }
}
