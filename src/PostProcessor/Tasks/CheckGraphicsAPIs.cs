/*
 * Logs a warning when Vulkan is in the Android graphics API list while ARCore or VR is enabled for
 * Android; the build continues either way.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEditor;
using System.Linq;
using UnityEditorInternal.VR;

namespace UnityEditor.Android.PostProcessor.Tasks
{
    internal class CheckGraphicsAPIs : IPostProcessorTask
    {
        public string Name
        {
            get { return "Checking Graphics API compatibility"; }
        }

        public event ProgressHandler OnProgress;

        public void Execute(PostProcessorContext context)
        {
            OnProgress?.Invoke(this, "Checking Vulkan compatibility");

            var graphicsAPIs = PlayerSettings.GetGraphicsAPIs(BuildTarget.Android);
            // Both conditions must hold: Vulkan alone, or XR without Vulkan, logs nothing.
            if (graphicsAPIs.Contains(GraphicsDeviceType.Vulkan) && (PlayerSettings.Android.ARCoreEnabled || VREditor.GetVREnabledOnTargetGroup(BuildTargetGroup.Android)))
            {
                    Debug.LogWarning(
                        "XR is currently not supported when using the Vulkan Graphics API.\n" +
                        "Please go to PlayerSettings and remove 'Vulkan' from the list of Graphics APIs.\n");
            }
        }
    }
}
