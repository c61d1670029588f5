/*
 * Extracts embedded resources whose names start with "assets/" into a folder under
 * dataDirectory/app named after the module version id, and returns that folder's full path. A
 * different module version id gives a separate folder, and a file whose length already matches its
 * resource is left alone.
 */
namespace Seltatra.Tools;
internal static class AssetBundle
{
    internal static string Prepare(string dataDirectory)
    {
        var assembly = typeof(AssetBundle).Assembly;
        var directory = Path.GetFullPath(Path.Combine(dataDirectory, "app", assembly.ManifestModule.ModuleVersionId.ToString("N")));
        Directory.CreateDirectory(directory);
        foreach (var name in assembly.GetManifestResourceNames().Where(n => n.StartsWith("assets/", StringComparison.Ordinal)))
        {
            var relative = name["assets/".Length..].Replace('\\', '/');
            var target = Path.GetFullPath(Path.Combine(directory, relative));
            // Rejects a resource name whose path would resolve outside the folder.
            if (!target.StartsWith(directory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Chemin de ressource invalide.");
            using var resource = assembly.GetManifestResourceStream(name)!;
            if (File.Exists(target) && new FileInfo(target).Length == resource.Length) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            var temporary = target + ".tmp";
            // Writing to a .tmp file and then moving it over the target means a partly written
            // file never has the final name.
            using (var output = File.Create(temporary)) resource.CopyTo(output);
            File.Move(temporary, target, true);
        }
        return directory;
    }
}
