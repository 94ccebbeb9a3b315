/*
 * Declares a callback signature that carries a path and a role, and two interfaces through which
 * tasks raise it when they add a file or a directory.
 */
using UnityEditor;
using UnityEditor.Android;
using UnityEditor.Android.PostProcessor.Tasks;
using UnityEditor.Build;
using UnityEditor.Build.Reporting;

namespace UnityEditor.Android.PostProcessor
{
    internal delegate void FileDirectoryAddedHandler(string path, string role);
    internal interface IFileProducingTask
    {
        event FileDirectoryAddedHandler OnFileAdded;
    }

    internal interface IDirectoryProducingTask
    {
        event FileDirectoryAddedHandler OnDirectoryAdded;
    }
}
