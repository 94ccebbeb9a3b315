// Stand-in for bundletool (bundletool-all-*.jar): build-apks, get-size total, install-apks.
// Built into AndroidPlayer/Tools/bundletool-all-0.0.0.jar by stubs/setup.sh.
import java.io.*;
import java.nio.file.*;
import java.security.KeyStore;
import java.util.*;
import java.util.zip.*;
import jdk.security.jarsigner.JarSigner;

public class BundleTool {
    public static void main(String[] args) {
        try {
            Map<String, String> o = new HashMap<>();
            for (String a : args)
                if (a.startsWith("--")) { int i = a.indexOf('='); o.put(i < 0 ? a.substring(2) : a.substring(2, i), i < 0 ? "" : a.substring(i + 1)); }
            String cmd = args.length > 0 ? args[0] : "";
            if (cmd.equals("build-apks")) buildApks(o);
            else if (cmd.equals("get-size") && args.length > 1 && args[1].equals("total")) getSize(o);
            else if (cmd.equals("install-apks")) installApks(o);
            else throw new IllegalArgumentException("Unknown command: " + String.join(" ", args));
        } catch (Exception e) {
            System.err.println("Error: " + e);
            System.exit(1);
        }
    }

    static String need(Map<String, String> o, String k) {
        String v = o.get(k);
        if (v == null || v.isEmpty()) throw new IllegalArgumentException("Missing flag --" + k);
        return v;
    }

    static char[] password(String spec) throws IOException {
        if (spec.startsWith("pass:")) return spec.substring(5).toCharArray();
        if (spec.startsWith("file:")) return Files.readString(Path.of(spec.substring(5))).strip().toCharArray();
        throw new IllegalArgumentException("Password must start with 'pass:' or 'file:'");
    }

    // One APK per module of the bundle: manifest/, dex/ and root/ go to the APK root.
    static void buildApks(Map<String, String> o) throws Exception {
        File bundle = new File(need(o, "bundle")), out = new File(need(o, "output"));
        if (!bundle.isFile()) throw new FileNotFoundException("Bundle not found: " + bundle);
        char[] ksPass = password(need(o, "ks-pass"));
        char[] keyPass = o.containsKey("key-pass") ? password(o.get("key-pass")) : ksPass;
        KeyStore ks = KeyStore.getInstance(new File(need(o, "ks")), ksPass);
        KeyStore.PrivateKeyEntry key = (KeyStore.PrivateKeyEntry) ks.getEntry(need(o, "ks-key-alias"), new KeyStore.PasswordProtection(keyPass));
        if (key == null) throw new IllegalArgumentException("No key with alias " + o.get("ks-key-alias"));
        JarSigner signer = new JarSigner.Builder(key).build();

        Map<String, ByteArrayOutputStream> apks = new TreeMap<>();
        Map<String, ZipOutputStream> zips = new HashMap<>();
        try (ZipFile aab = new ZipFile(bundle)) {
            for (ZipEntry e : Collections.list(aab.entries())) {
                String n = e.getName();
                int s = n.indexOf('/');
                if (e.isDirectory() || s < 0 || n.startsWith("META-INF/") || n.startsWith("BUNDLE-METADATA/")) continue;
                String module = n.substring(0, s), path = n.substring(s + 1);
                for (String p : new String[] {"manifest/", "dex/", "root/"})
                    if (path.startsWith(p)) path = path.substring(p.length());
                ZipOutputStream z = zips.get(module);
                if (z == null) {
                    ByteArrayOutputStream b = new ByteArrayOutputStream();
                    apks.put(module, b);
                    zips.put(module, z = new ZipOutputStream(b));
                }
                z.putNextEntry(new ZipEntry(path));
                try (InputStream in = aab.getInputStream(e)) { in.transferTo(z); }
                z.closeEntry();
            }
        }
        if (!apks.containsKey("base")) throw new IllegalArgumentException("The bundle has no base module: " + bundle);
        for (ZipOutputStream z : zips.values()) z.close();
        File tmp = File.createTempFile("unsigned", ".apk");
        try (ZipOutputStream apksZip = new ZipOutputStream(new FileOutputStream(out))) {
            for (Map.Entry<String, ByteArrayOutputStream> m : apks.entrySet()) {
                Files.write(tmp.toPath(), m.getValue().toByteArray());
                ByteArrayOutputStream signed = new ByteArrayOutputStream();
                try (ZipFile unsigned = new ZipFile(tmp)) { signer.sign(unsigned, signed); }
                apksZip.putNextEntry(new ZipEntry("splits/" + m.getKey() + "-master.apk"));
                apksZip.write(signed.toByteArray());
                apksZip.closeEntry();
            }
        } finally { tmp.delete(); }
    }

    // min = download of the base module's APKs, max = download of every APK (compressed sizes).
    static void getSize(Map<String, String> o) throws Exception {
        long min = 0, max = 0;
        try (ZipFile z = new ZipFile(need(o, "apks"))) {
            for (ZipEntry e : Collections.list(z.entries())) {
                if (!e.getName().endsWith(".apk")) continue;
                max += e.getCompressedSize();
                if (e.getName().startsWith("splits/base")) min += e.getCompressedSize();
            }
        }
        System.out.println("MIN,MAX");
        System.out.println(min + "," + max);
    }

    // Installs every APK of the .apks (base first) with `<adb> -s <id> install -r <apk>`.
    static void installApks(Map<String, String> o) throws Exception {
        String adb = o.getOrDefault("adb", "adb"), id = need(o, "device-id");
        Path dir = Files.createTempDirectory("apks");
        List<Path> files = new ArrayList<>();
        try (ZipFile z = new ZipFile(need(o, "apks"))) {
            for (ZipEntry e : Collections.list(z.entries())) {
                if (!e.getName().endsWith(".apk")) continue;
                Path p = dir.resolve(Path.of(e.getName()).getFileName().toString());
                try (InputStream in = z.getInputStream(e)) { Files.copy(in, p); }
                files.add(p);
            }
        }
        files.sort(Comparator.comparing((Path p) -> !p.getFileName().toString().startsWith("base-")).thenComparing(Path::toString));
        try {
            for (Path p : files) {
                int rc = new ProcessBuilder(adb, "-s", id, "install", "-r", p.toString()).inheritIO().start().waitFor();
                if (rc != 0) throw new IOException("adb install failed (exit " + rc + ") for " + p.getFileName());
            }
        } finally {
            for (Path p : files) Files.deleteIfExists(p);
            Files.delete(dir);
        }
    }
}
