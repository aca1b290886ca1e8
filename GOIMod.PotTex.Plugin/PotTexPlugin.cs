/*
 * Loads pot.png from the running assembly's folder and shows it on a plane primitive attached as a
 * child of the scene object named "Pot", which is also halved in size. CreateMesh stores the plane
 * and its material in static fields, so each call overwrites the previous references.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace GOIMod.PotTex.Plugin
{
    public static class PotTexPlugin
    {
        private static GameObject goTest;
        private static Material material;

        public static void CreateMesh()
        {
            var location = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var texPath = Path.Combine(location, "pot.png");
            // Without the image nothing is created and the scene stays unchanged.
            if (!File.Exists(texPath))
            {
                return;
            }

            var goPot = GameObject.Find("Pot");
            if (goPot == null)
            {
                return;
            }

            // Any exception is swallowed, leaving whatever steps already ran in place.
            try
            {
                goTest = GameObject.CreatePrimitive(PrimitiveType.Plane);
                goTest.name = "testPrimitive2";
                var goRenderer = goTest.GetComponent<Renderer>();
                goRenderer.material.color = Color.white;

                // Parenting comes first so the local rotation, scale and position below are
                // relative to the pot.
                goTest.transform.parent = goPot.transform;
                goTest.transform.localRotation = Quaternion.Euler(90.0f, 180.0f, 0.0f);
                goTest.transform.localScale = new Vector3(0.25f, 0.25f, 0.25f);
                goTest.transform.localPosition = new Vector3(0.0f, -0.35f, -0.6f);
                goPot.transform.localScale = new Vector3(0.5f, 0.5f, 0.5f);

                var byteArray = File.ReadAllBytes(texPath);
                // LoadImage resizes this 1x1 texture to the decoded image's size.
                var texture = new Texture2D(1, 1);
                texture.LoadImage(byteArray);

                // The cutout shader leaves fully transparent PNG pixels undrawn.
                material = new Material(Shader.Find("Transparent/Cutout/VertexLit"));
                material.mainTexture = texture;
                goRenderer.material = material;
            }
            catch (Exception)
            {
            }
        }
    }
}
