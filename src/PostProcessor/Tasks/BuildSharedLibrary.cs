/*
 * Rebuilds the native engine library for each target ABI when engine code stripping is on. It
 * generates and compiles icall and class registration sources, links them with prebuilt static
 * archives into libunity.so in the staging libs folder, then splits off debug symbols and strips
 * the binary. Build runs these three phases in a fixed order, each using the previous result. All
 * phases share the staging strip/<ABI> folder for objects and response files. Clang arguments come
 * from per-ABI .rsp templates that are rewritten with local paths before each run.
 */
using System.Collections.Generic;
using System.IO;
using UnityEditor.Android.Il2Cpp;
using UnityEditor.Build.Reporting;
using UnityEditor.Utils;
using UnityEngine;

namespace UnityEditor.Android.PostProcessor.Tasks
{
    internal class BuildSharedLibrary : IPostProcessorTask
    {
        public string Name
        {
            get { return "Build native Unity binary"; }
        }

        public event ProgressHandler OnProgress;

        public void Execute(PostProcessorContext context)
        {
            var stripEngine = context.Get<bool>(Constants.StripEngineCode);
            // With stripping off, the task returns before any NDK lookup, so no NDK is needed.
            if (!stripEngine)
                return;

            var ndk = AndroidNDKTools.GetInstanceOrThrow();
            var architecture = context.Get<AndroidArchitecture>(Constants.TargetArchitectures);
            foreach (var device in AndroidDevice.DeviceTypes)
            {
                // TargetArchitectures is a bit mask, and each device type whose bit is set gets
                // its own compile, link and strip pass. A mask with two matching bits produces two
                // libunity.so files, one per ABI folder.
                if ((architecture & device.TargetArchitecture) != 0x0)
                    Build(context, ndk, device);
            }
        }

        private void Build(PostProcessorContext context, AndroidNDKTools ndk, AndroidTargetDeviceType deviceType)
        {
            // Link needs the object paths returned here, and Strip works on the file Link returns,
            // so the order is fixed.
            var objects = BuildRegistrationObjects(context, ndk, deviceType);
            var binary = Link(context, ndk, deviceType, objects);
            Strip(context, ndk, deviceType, binary);
        }

        /// <summary>
        /// Generates registration sources and compiles each one into an object in staging
        /// strip/&lt;ABI&gt;. It also creates that folder, which GetResponseFile later writes into
        /// without creating it.
        /// </summary>
        private string[] BuildRegistrationObjects(PostProcessorContext context, AndroidNDKTools ndk, AndroidTargetDeviceType deviceType)
        {
            if (OnProgress != null)
                OnProgress(this, string.Format("Building native Unity binary dependencies for {0}...", deviceType.Architecture));

            var stagingArea = context.Get<string>(Constants.StagingArea);
            var tempPath = Paths.Combine(stagingArea, "strip", deviceType.ABI).Replace('\\', '/');
            Directory.CreateDirectory(tempPath);

            var managedPath = Paths.Combine(stagingArea, "Il2Cpp", "Managed").Replace('\\', '/');
            var iCallSummaryPath = Paths.Combine(managedPath, "ICallSummary.txt").Replace('\\', '/');
            var registry = context.Get<RuntimeClassRegistry>(Constants.UsedClassRegistry);
            var buildTarget = context.Get<BuildTarget>(Constants.BuildTarget);
            var report = context.Get<BuildReport>("BuildReport");
            // The static library lists are keyed by lower-cased architecture name, so an
            // Architecture of ARM64 looks up arm64. A missing key makes the dictionary indexer
            // throw KeyNotFoundException.
            var group = context.Get<Dictionary<string, List<string>>>(Constants.StaticLibraries)[deviceType.Architecture.ToLowerInvariant()];
            var provider = new AndroidIl2CppPlatformProvider(buildTarget, deviceType, report, group.ToArray());
            CodeStrippingUtils.WriteModuleAndClassRegistrationFile(managedPath, iCallSummaryPath, tempPath, registry, new UnityType[] {}, provider, true, true);

            // The icall source is read from the managed folder, but the class source is read from
            // the temp folder passed to WriteModuleAndClassRegistrationFile. Both paths must match
            // where that call writes its output.
            var icallSource = Paths.Combine(managedPath, "UnityICallRegistration.cpp");
            var icallObject = Paths.Combine(tempPath, "UnityICallRegistration.o").Replace('\\', '/');
            Compile(context, ndk, deviceType, icallSource, icallObject);
            var classSource = Paths.Combine(tempPath, "UnityClassRegistration.cpp");
            var classObject = Paths.Combine(tempPath, "UnityClassRegistration.o").Replace('\\', '/');
            Compile(context, ndk, deviceType, classSource, classObject);

            return new[] {
                icallObject,
                classObject
            };
        }

        /// <summary>
        /// Reads the per-ABI &lt;source&gt;.rsp template, substitutes the libs folder, the common
        /// static libs folder and the host executable suffix, then prepends the caller's arguments.
        /// It writes the result to strip/&lt;ABI&gt;/&lt;target&gt;.rsp and returns that path. For
        /// example, compiling UnityICallRegistration.cpp reads compile.rsp and writes
        /// UnityICallRegistration.rsp, so the two compiles never overwrite each other's file.
        /// </summary>
        private static string GetResponseFile(PostProcessorContext context, AndroidNDKTools ndk, AndroidTargetDeviceType deviceType, bool compiler, string source, string target, string prefix)
        {
            var staticLibsPath = TasksCommon.GetStaticLibsDirectory(context);
            var staticLibPath = Paths.Combine(staticLibsPath, deviceType.ABI).Replace('\\', '/');
            var src = Paths.Combine(staticLibPath, source + ".rsp").Replace('\\', '/');
            var text = File.ReadAllText(src);
            var libsPath = TasksCommon.GetLibsDirectory(context);
            var libPath = Paths.Combine(libsPath, deviceType.ABI).Replace('\\', '/');
            text = text.Replace("$(UNITY_LIBS)", libPath);
            var commonStaticLibsPath = TasksCommon.GetCommonStaticLibsDirectory(context);
            var commonStaticLibPath = Paths.Combine(commonStaticLibsPath, deviceType.ABI).Replace('\\', '/');
            text = text.Replace("$(UNITY_COMMONSTATICLIBS)", commonStaticLibPath);
            // {HOST_EXE} becomes .exe on Windows and an empty string elsewhere, so tool names in
            // the template resolve on either host.
            text = text.Replace("{HOST_EXE}", Utils.IsWindows ? ".exe" : string.Empty);
            text = prefix + text;
            var stagingArea = context.Get<string>(Constants.StagingArea);
            var tempPath = Paths.Combine(stagingArea, "strip", deviceType.ABI);
            var dst = Paths.Combine(tempPath, target + ".rsp").Replace('\\', '/');
            File.WriteAllText(dst, text);
            return dst;
        }

        /// <summary>
        /// Compiles one source into one object with the NDK clang. The whole argument list is
        /// passed as a file with the @ syntax, and a failed run is reported by the source file
        /// name.
        /// </summary>
        private static void Compile(PostProcessorContext context, AndroidNDKTools ndk, AndroidTargetDeviceType deviceType, string source, string obj)
        {
            var prefix = new System.Text.StringBuilder();
            prefix.AppendFormat("-o \"{0}\"\n", obj.Replace('\\', '/'));
            prefix.AppendFormat("-c \"{0}\"\n", source.Replace('\\', '/'));
            var rsp = GetResponseFile(context, ndk, deviceType, true, "compile", Path.GetFileNameWithoutExtension(source), prefix.ToString());
            Command.Run(ndk.Clang, string.Format("@\"{0}\"", rsp), null, string.Format("Failed to compile '{0}'.", Path.GetFileName(source)));
        }

        /// <summary>
        /// Links the registration objects with libunityruntime.a from the per-ABI static libs and
        /// libunityexternal.a from the per-ABI common static libs. The output is staging
        /// libs/&lt;ABI&gt;/libunity.so, and that path is returned for Strip.
        /// </summary>
        private string Link(PostProcessorContext context, AndroidNDKTools ndk, AndroidTargetDeviceType deviceType, IEnumerable<string> objects)
        {
            if (OnProgress != null)
                OnProgress(this, string.Format("Linking native Unity binary for {0}...", deviceType.Architecture));

            var stagingArea = context.Get<string>(Constants.StagingArea);
            var libPath = Paths.Combine(stagingArea, "libs", deviceType.ABI);
            var libUnity = Paths.Combine(libPath, "libunity.so").Replace('\\', '/');

            var sources = new List<string>(objects);
            var staticLibsPath = TasksCommon.GetStaticLibsDirectory(context);
            var staticLibPath = Paths.Combine(staticLibsPath, deviceType.ABI);
            sources.Add(Paths.Combine(staticLibPath, "libunityruntime.a"));
            var commonStaticLibsPath = TasksCommon.GetCommonStaticLibsDirectory(context);
            var commonStaticLibPath = Paths.Combine(commonStaticLibsPath, deviceType.ABI);
            sources.Add(Paths.Combine(commonStaticLibPath, "libunityexternal.a"));

            var prefix = new System.Text.StringBuilder();
            prefix.AppendFormat("--output=\"{0}\"\n", libUnity);
            foreach (var source in sources)
                prefix.AppendFormat("\"{0}\"\n", source.Replace('\\', '/'));
            var rsp = GetResponseFile(context, ndk, deviceType, false, "link", "libunity", prefix.ToString());
            Command.Run(ndk.Clang, "@\"" + rsp + "\"", null, string.Format("Failed to link '{0}'.", Path.GetFileName(libUnity)));

            return libUnity;
        }

        /// <summary>
        /// Runs objcopy and strip from the per-ABI GCC binutils against the linked library and
        /// leaves the symbol files in staging symbols/&lt;ABI&gt;.
        /// </summary>
        private void Strip(PostProcessorContext context, AndroidNDKTools ndk, AndroidTargetDeviceType deviceType, string file)
        {
            if (OnProgress != null)
                OnProgress(this, string.Format("Stripping native Unity binary for {0}...", deviceType.Architecture));

            var objcopy = ndk.GetGCCBinary("objcopy", deviceType);
            var strip = ndk.GetGCCBinary("strip", deviceType);
            var stagingArea = context.Get<string>(Constants.StagingArea);
            var symbolsPath = Paths.Combine(stagingArea, "symbols", deviceType.ABI);
            Directory.CreateDirectory(symbolsPath);
            // For libs/arm64-v8a/libunity.so the name is libunity, which gives libunity.dbg.so and
            // libunity.sym.so.
            var name = Path.GetFileNameWithoutExtension(file);

            var debugSymbolsFile = Path.Combine(symbolsPath, name + ".dbg.so").Replace('\\', '/');
            var symbolsFile = Path.Combine(symbolsPath, name + ".sym.so").Replace('\\', '/');
            // Outside developer mode both names point at libunity.sym.so. The extract step then
            // writes the symbols file directly, the split step rewrites it in place, and no
            // .dbg.so is left.
            if (!Unsupported.IsDeveloperMode())
                debugSymbolsFile = symbolsFile;

            // Development players lose only their debug sections, while other builds run strip
            // with no options. The trailing space separates the option from the quoted path in the
            // strip format.
            var args = context.Get<bool>(Constants.DevelopmentPlayer) ? "--strip-debug " : string.Empty;

            // https://android.googlesource.com/platform/ndk/+/ics-mr0/docs/ELF-Notes.html
            var commonStaticLibsPath = TasksCommon.GetCommonStaticLibsDirectory(context);
            // Extraction must run before stripping, because stripping drops the debug sections
            // that the first objcopy copies out. The note section and the debuglink to the .sym.so
            // file are added last, to the already stripped library.
            var note = Path.Combine(commonStaticLibsPath, "note_unity").Replace('\\', '/');

            // extract
            Command.Run(objcopy, string.Format("--only-keep-debug \"{0}\" \"{1}\"", file, debugSymbolsFile), null, string.Format("Failed to produce '{0}'.", Path.GetFileName(debugSymbolsFile)));

            // dbg split
            Command.Run(objcopy, string.Format("--strip-debug \"{0}\" \"{1}\"", debugSymbolsFile, symbolsFile), null, string.Format("Failed to produce '{0}'.", Path.GetFileName(symbolsFile)));

            // strip
            Command.Run(strip, string.Format("{0}\"{1}\"", args, file), null, string.Format("Failed to strip '{0}'.", Path.GetFileName(file)));

            // symbols lookup path
            Command.Run(objcopy, string.Format("--add-section .note.unity=\"{0}\" --add-gnu-debuglink=\"{1}\" \"{2}\"", note, symbolsFile, file), null, string.Format("Failed to produce '{0}'.", Path.GetFileName(file)));
        }
    }
}
