// Stands in for the host editor: the class registry, managed stripping, the class registration
// writer and the assembly reference checker.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEditor;
using UnityEditor.Build.Reporting;
using UnityEditor.Modules;
using UnityEditorInternal;
using UnityEngine;

namespace UnityEditor
{
    /// <summary>The engine classes a build uses.</summary>
    public class RuntimeClassRegistry
    {
        readonly List<string> m_Classes = new List<string>();

        public void AddClass(string name)
        {
            if (!m_Classes.Contains(name))
                m_Classes.Add(name);
        }

        public IEnumerable<string> GetAllClassNames() => m_Classes.ToArray();
    }

    public class UnityType
    {
    }

    public static class CodeStrippingUtils
    {
        /// <summary>Writes outputDir/UnityClassRegistration.cpp registering each class of the registry.</summary>
        public static void WriteModuleAndClassRegistrationFile(string managedDir, string icallsListFile, string outputDir, RuntimeClassRegistry rcr,
            IEnumerable<UnityType> classesToSkip, IIl2CppPlatformProvider platformProvider, bool writeModuleRegistration, bool writeClassRegistration)
        {
            var sb = new StringBuilder();
            sb.Append("// Class registration for ").Append(platformProvider.target).Append('\n');
            sb.Append("extern \"C\" void RegisterClass(const char* name);\n");
            sb.Append("void RegisterAllClasses()\n{\n");
            if (writeClassRegistration && rcr != null)
                foreach (var name in rcr.GetAllClassNames())
                    sb.Append("    RegisterClass(\"").Append(name).Append("\");\n");
            sb.Append("}\n");
            Directory.CreateDirectory(outputDir);
            File.WriteAllText(Path.Combine(outputDir, "UnityClassRegistration.cpp"), sb.ToString());
        }
    }

    /// <summary>Lists the assemblies of a folder.</summary>
    public class AssemblyReferenceChecker
    {
        string[] m_AssemblyFileNames = new string[0];

        public void CollectReferences(string path, bool collectMethods, float progressValue, bool ignoreSystemDlls)
        {
            // The editor's checker reads the assemblies and collects their references. This stub
            // reads nothing: it keeps only the .dll file names, sorted, and ignores the other
            // three arguments.
            m_AssemblyFileNames = Directory.Exists(path)
                ? Directory.GetFiles(path, "*.dll").Select(Path.GetFileName).OrderBy(n => n, System.StringComparer.Ordinal).ToArray()
                : new string[0];
        }

        public string[] GetAssemblyFileNames() => m_AssemblyFileNames.ToArray();
    }
}

namespace UnityEditorInternal
{
    /// <summary>What the linker needs to know of a platform.</summary>
    public abstract class BaseUnityLinkerPlatformProvider
    {
        protected BaseUnityLinkerPlatformProvider(BuildTarget target)
        {
            this.target = target;
        }

        public BuildTarget target { get; }
        public abstract string Platform { get; }
        public abstract string Architecture { get; }
    }

    public interface IIl2CppPlatformProvider
    {
        BuildTarget target { get; }
    }

    public class BaseIl2CppPlatformProvider : IIl2CppPlatformProvider
    {
        readonly BuildTarget m_Target;
        readonly string m_LibraryFolder;
        readonly BuildReport m_BuildReport;

        public BaseIl2CppPlatformProvider(BuildTarget target, string libraryFolder, BuildReport buildReport)
        {
            m_Target = target;
            m_LibraryFolder = libraryFolder;
            m_BuildReport = buildReport;
        }

        public virtual BuildTarget target => m_Target;
        public virtual string libraryFolder => m_LibraryFolder;
        public virtual BuildReport buildReport => m_BuildReport;
    }

    public static class AssemblyStripper
    {
        /// <summary>Logs the linker command it would run for the platform's linker provider.</summary>
        public static void StripForMonoBackend(BuildTarget buildTarget, RuntimeClassRegistry usedClasses, ManagedStrippingLevel managedStrippingLevel, BuildReport report)
        {
            // The editor's stripper runs the Unity linker over the managed assemblies. This stub
            // strips nothing and only logs a command line, with a null registry counted as zero
            // used classes.
            var provider = ModuleManager.GetUnityLinkerPlatformProvider(buildTarget);
            var classes = usedClasses?.GetAllClassNames().Count() ?? 0;
            Debug.Log($"linker --platform={provider.Platform} --architecture={provider.Architecture} --core-action=link --stripping-level={managedStrippingLevel} --used-classes={classes}");
        }
    }
}
