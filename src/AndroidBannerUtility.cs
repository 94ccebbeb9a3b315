/*
 * Stamps a product name onto a banner image and saves the result as a PNG. It loads the image onto
 * a textured plane, places a text mesh in front of an orthographic camera, and renders that camera
 * into an offscreen render texture. It then reads the pixels back into a CPU-side texture and
 * encodes them. NewSceneMode.Single replaces the scenes open in the editor with the empty working
 * scene.
 */
using System.IO;
using UnityEditor.SceneManagement;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace UnityEditor.Android
{
    internal class AndroidBannerUtility
    {
        internal static void ImprintProductName(string srcPath, string dstPath, string productName)
        {
            // Create editing scene
            var scene = EditorSceneManager.NewScene(NewSceneSetup.EmptyScene, NewSceneMode.Single);

            // Read banner
            var bannerImageData = File.ReadAllBytes(srcPath);
            // LoadImage resizes the texture to the image's real size, so 2x2 is only a starting
            // value; width and height come from the file.
            var bannerTexture = new Texture2D(2,2);
            bannerTexture.LoadImage(bannerImageData);
            var width = bannerTexture.width;
            var height = bannerTexture.height;

            // Create render texture
            var renderTexture = new RenderTexture(width, height, 32, RenderTextureFormat.ARGB32);

            // Read render texture
            var renderedBanner = new Texture2D(width, height, TextureFormat.ARGB32, false);

            // Create camera
            var cameraGo = new GameObject("Camera", new[] { typeof(Camera) });
            var camera = cameraGo.GetComponent<Camera>();
            camera.clearFlags = CameraClearFlags.Depth;
            camera.backgroundColor = Color.green;
            camera.renderingPath = RenderingPath.Forward;
            // Restricting the camera to the new scene keeps it from drawing anything outside that
            // scene.
            camera.scene = scene;
            camera.targetTexture = renderTexture;
            camera.orthographic = true;
            camera.orthographicSize = 5.6f;

            // Create text mesh
            var textGo = new GameObject("Text", new[] { typeof(TextMesh) });
            // The new camera sits at the origin facing +Z, so the text anchor is 9 units left of
            // the view centre, 1 unit below it and 6 units ahead.
            textGo.transform.position = new Vector3(-9, -1, 6);
            var text = textGo.GetComponent<TextMesh>();
            text.text = productName;
            text.characterSize = 0.1f;
            text.fontSize = 100;
            text.fontStyle = FontStyle.Bold;

            // Create banner material
            var bannerMaterial = new Material(Shader.Find("Unlit/Texture"));
            bannerMaterial.mainTexture = bannerTexture;

            // Create banner background
            var plane = GameObject.CreatePrimitive(PrimitiveType.Plane);
            plane.name = "Background";
            var planeOffset = camera.nearClipPlane + 0.01f;
            plane.transform.position = camera.transform.position + camera.transform.forward * planeOffset;
            plane.transform.LookAt(camera.transform);
            plane.transform.Rotate(90, 0, 0); //Align with XY plane
            // The default plane is 10 by 10 units, so this scale makes it 20 by 11.5. An
            // orthographic size of 5.6 shows 11.2 units vertically, so the plane slightly
            // overfills the view height.
            plane.transform.localScale = new Vector3(2, 0, 1.15f);
            plane.GetComponent<Renderer>().material = bannerMaterial;

            // Move stuffs to new scene
            var sceneGos = new[] { cameraGo, textGo, plane };
            foreach (var go in sceneGos)
                SceneManager.MoveGameObjectToScene(go, scene);

            // Render
            camera.Render();

            // Write render target to the dst banner texture
            RenderTexture.active = renderTexture;
            // ReadPixels copies from the active render texture, so the target must be made active
            // first; it is cleared again afterwards.
            renderedBanner.ReadPixels(new Rect(0, 0, width, height), 0, 0, false);
            renderedBanner.Apply();
            RenderTexture.active = null;

            // Export
            File.WriteAllBytes(dstPath, renderedBanner.EncodeToPNG());

            // Release the textures and the material made for the imprint
            Object.DestroyImmediate(renderTexture);
            Object.DestroyImmediate(renderedBanner);
            Object.DestroyImmediate(bannerTexture);
            Object.DestroyImmediate(bannerMaterial);
        }
    }
}
