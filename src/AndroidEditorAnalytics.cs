/*
 * Reports an Android asset-pack build to editor analytics: SendAssetPacksBuildEvent packs its two
 * arguments into a serializable payload and hands it to Send. Send drops the event when sending is
 * not allowed and logs, rather than throws, any result other than Ok.
 */
using System;
using UnityEditor.Analytics;
using UnityEngine;
using UnityEngine.Analytics;

namespace UnityEditor.Android
{
    internal static class AndroidEditorAnalytics
    {
        private const string k_AndroidAssetPacksBuild = "androidAssetPacksBuild";

        [Serializable]
        private class AndroidAssetPacksBuildEventData
        {
            public bool createCoreAssetPacks;
            public int customAssetPacksCount;
        }

        internal static void SendAssetPacksBuildEvent(bool createCoreAssetPacks, int customAssetPacksCount)
        {
            var data = new AndroidAssetPacksBuildEventData();
            data.createCoreAssetPacks = createCoreAssetPacks;
            data.customAssetPacksCount = customAssetPacksCount;
            // Version 1 of the event is passed through to SendEventWithLimit.
            Send(k_AndroidAssetPacksBuild, data, 1);
        }

        private static bool canSendAnalytics
        {
            // Events are suppressed unless editor analytics is on, during test runs, and in source
            // builds of the editor.
            get { return EditorAnalytics.enabled && !Application.isTestRun && !Unsupported.IsSourceBuild(); }
        }

        private static void Send(string eventName, object eventData, int version = 1)
        {
            if (!canSendAnalytics)
                return;

            var result = EditorAnalytics.SendEventWithLimit(eventName, eventData, version);
            if (result != AnalyticsResult.Ok)
                Console.WriteLine(String.Format("Failed to send event {0}. Result: {1}", eventName, result));
        }

    }
}
