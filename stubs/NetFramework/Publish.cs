// Stand-in for System.EnterpriseServices.Internal.Publish (the GAC): Mono's GacInstall throws
// NotImplementedException. The GAC is the folder "assembly" under Environment.SystemDirectory.
namespace System.EnterpriseServices.Internal
{
    using System.IO;

    /// <summary>
    /// Installs assemblies into the global assembly cache and removes them.
    /// </summary>
    public class Publish
    {
        private static string GacPath(string assemblyPath)
        {
            return Path.Combine(Path.Combine(Environment.SystemDirectory, "assembly"), Path.GetFileName(assemblyPath));
        }

        /// <summary>
        /// Copies the assembly into the GAC folder.
        /// </summary>
        public void GacInstall(string assemblyPath)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(GacPath(assemblyPath)));
            File.Copy(assemblyPath, GacPath(assemblyPath), true);
        }

        /// <summary>
        /// Deletes the assembly's copy from the GAC folder.
        /// </summary>
        public void GacRemove(string assemblyPath)
        {
            File.Delete(GacPath(assemblyPath));
        }
    }
}
