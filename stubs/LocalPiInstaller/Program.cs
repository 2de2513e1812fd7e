// Stand-in for the product installer's Local Pi step: lays out <CommonApplicationData>/IXVONIA Builder/local-pi/<id>/
// with the service files, service.json (manifest hash and the credential sealed by this machine's ProtectedData),
// and package/ (node.exe copied from this machine's node, a worker.mjs that only reports what it received, and
// payload-manifest.json with their SHA-256 hashes).
// Usage: mono LocalPiInstaller.exe <computer id> <folder holding LocalPi.exe>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

internal static class LocalPiInstaller
{
    private const string Worker = "import { writeFileSync } from 'node:fs';\n" +
        "// Stand-in for the Local Pi connector worker: writes what it received (standard input, its environment's\n" +
        "// variable names) to ../worker-received.json, then stays running as the connector would.\n" +
        "let input = '';\n" +
        "process.stdin.on('data', d => input += d);\n" +
        "process.stdin.on('end', () => writeFileSync('../worker-received.json', JSON.stringify({ pid: process.pid, input: JSON.parse(input), environment: Object.keys(process.env) })));\n" +
        "setInterval(() => { }, 60000);\n";
    private static string Digest(string file)
    {
        using (FileStream input = File.OpenRead(file)) using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
    }
    private static int Main(string[] args)
    {
        if (args.Length != 2) { Console.Error.WriteLine("usage: LocalPiInstaller.exe <computer id> <folder holding LocalPi.exe>"); return 2; }
        string computer = args[0], folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IXVONIA Builder", "local-pi", computer), package = Path.Combine(folder, "package");
        Directory.CreateDirectory(package);
        foreach (string name in new[] { "LocalPi.exe", "LocalPi.exe.config", "libwin32.so" }) File.Copy(Path.Combine(args[1], name), Path.Combine(folder, name), true);
        string node = Environment.GetEnvironmentVariable("PATH").Split(':').Select(d => Path.Combine(d, "node")).First(File.Exists);
        File.Copy(new FileInfo(node).FullName, Path.Combine(package, "node.exe"), true);
        File.WriteAllText(Path.Combine(package, "worker.mjs"), Worker);
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        var manifest = new Dictionary<string, string> { { "node.exe", Digest(Path.Combine(package, "node.exe")) }, { "worker.mjs", Digest(Path.Combine(package, "worker.mjs")) } };
        File.WriteAllText(Path.Combine(package, "payload-manifest.json"), serializer.Serialize(manifest));
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-_";
        byte[] random = new byte[64];
        using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(random);
        string key = new string(random.Select(b => alphabet[b % 64]).ToArray());
        byte[] sealed_ = ProtectedData.Protect(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes("QualeTo:" + computer), DataProtectionScope.LocalMachine);
        File.WriteAllText(Path.Combine(folder, "service.json"), serializer.Serialize(new { computer_id = computer, manifest_sha256 = Digest(Path.Combine(package, "payload-manifest.json")), credential = Convert.ToBase64String(sealed_) }));
        Console.WriteLine(Path.Combine(folder, "service.json"));
        return 0;
    }
}
