// Stands in for the host editor: the device (deployment target) types that platform extensions use.
using System;

namespace UnityEditor.DeploymentTargets
{
    [Serializable]
    public struct DeploymentTargetId
    {
        public string id;

        public DeploymentTargetId(string id)
        {
            this.id = id;
        }

        public static implicit operator DeploymentTargetId(string id) => new DeploymentTargetId(id);
        public static explicit operator string(DeploymentTargetId id) => id.id;
        public override string ToString() => id;
    }

    public enum DeploymentTargetStatus
    {
        Ready,
        NotReady,
        Unavailable,
        Unknown
    }

    public struct DeploymentTargetIdAndStatus
    {
        public DeploymentTargetId id;
        public DeploymentTargetStatus status;
    }

    /// <summary>The result of checking a device against a build's requirements.</summary>
    public struct DeploymentTargetCompatibility
    {
        public bool compatible;
        public string message;
    }

    public interface IDeploymentTargetInfo
    {
        string GetDisplayName();
        DeploymentTargetCompatibility CheckTarget(DeploymentTargetRequirements targetRequirements);
    }

    [Serializable]
    public class DeploymentTargetRequirements
    {
    }

    /// <summary>A device log: the editor starts, clears and stops it and reads its messages.</summary>
    public abstract class DeploymentTargetLogger
    {
        public event Action<string, string> logMessage;

        internal abstract void Start();
        internal abstract void Stop();
        internal abstract void Clear();

        protected void OnLogMessage(string type, string message)
        {
            logMessage?.Invoke(type, message);
        }
    }
}
