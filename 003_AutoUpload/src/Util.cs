namespace AutoUpload
{
    using System;
    using System.IO;
    using System.Reflection;

    /// <summary>
    /// Class for utility functions
    /// </summary>
    public class Util
    {
        /// <summary>
        /// Searches through all resources in project for resourceName given as a parameter,
        /// then writes the resource to a new file on the disk.
        /// </summary>
        /// <param name="fileName">
        /// Name of file as it is expected to be in resources.
        /// </param>
        /// <returns>
        /// Returns boolean indicating whether or not the resource was found.
        /// </returns>
        public static bool ExtractResourceWithFilename(string fileName)
        {
            string resourceName = string.Empty;

            // Short-circuits, so nothing is written to disk unless a resource name matches.
            return FindResourceWithFilename(fileName, out resourceName) && ExtractEmbeddedResource(resourceName, fileName);
        }

        /// <summary>
        /// Searches resources for given file name
        /// </summary>
        /// <param name="fileName">
        /// Name of file
        /// </param>
        /// <param name="resourceName">
        /// Name of resource found
        /// </param>
        /// <returns>
        /// Return false if resource not found
        /// </returns>
        private static bool FindResourceWithFilename(string fileName, out string resourceName)
        {
            resourceName = string.Empty;

            string[] resources = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceNames();
            foreach (string resource in resources)
            {
                // Manifest names carry a prefix before the file name, hence the suffix match. A
                // shorter fileName can also match a longer name that ends with it, and the first
                // match in manifest order wins.
                if (resource.EndsWith(fileName, StringComparison.InvariantCultureIgnoreCase))
                {
                    resourceName = resource;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reads embedded resource into file
        /// </summary>
        /// <param name="resourceName">
        /// Name of embedded resource to read from.
        /// </param>
        /// <param name="fileName">
        /// Name of file to be written.
        /// </param>
        /// <returns>
        /// Returns boolean value indicating whether or not the file was written.
        /// </returns>
        public static bool ExtractEmbeddedResource(string resourceName, string fileName)
        {
            FileStream file = null;
            Stream stream = null;

            try
            {
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }

                // The file is created before the resource is looked up, so a missing resource
                // leaves an empty file and returns false.
                file = new FileStream(fileName, FileMode.Create);
                stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);

                if (stream == null)
                {
                    return false;
                }

                byte[] buffer = new byte[4096];
                int count;

                // Read returns 0 only at end of stream and may return fewer than 4096 bytes, so
                // only count bytes are written.
                while ((count = stream.Read(buffer, 0, 4096)) > 0)
                {
                    file.Write(buffer, 0, count);
                }
            }
            catch (Exception exc)
            {
                DebugLog.Write(exc.Message);
                DebugLog.Write(exc.StackTrace);
                return false;
            }
            finally
            {
                // Both are closed on every path, including the early return false.
                if (file != null)
                {
                    file.Close();
                }

                if (stream != null)
                {
                    stream.Close();
                }
            }

            return true;
        }
    }
}
