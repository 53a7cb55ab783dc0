/*
 * Copies a folder onto another, creating the target when needed and overwriting same-named files.
 * Files already in the target that the source lacks are left in place.
 */
namespace LorlaNor.Core.Helper
{
    public static class FileHelper
    {
        /// <summary>Copies a folder over another, overwriting files; with recursive, its sub-folders too.</summary>
        public static void CopyDirectory(string sourceDir, string targetDir, bool recursive)
        {
            var source = new DirectoryInfo(sourceDir);
            if (!source.Exists)
                throw new DirectoryNotFoundException($"Source folder not found: {source.FullName}");

            // CreateDirectory does nothing when the folder already exists, so copying into an
            // existing folder works.
            Directory.CreateDirectory(targetDir);
            foreach (var file in source.GetFiles())
                file.CopyTo(Path.Combine(targetDir, file.Name), true);

            if (!recursive)
                return;

            // Each sub-folder is copied with recursive set to true, so the whole tree below it
            // follows.
            foreach (var dir in source.GetDirectories())
                CopyDirectory(dir.FullName, Path.Combine(targetDir, dir.Name), true);
        }
    }
}
