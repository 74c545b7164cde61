using System.Reflection;

namespace SeldeRo.Helpers
{
    /// <summary>
    /// Version details come from the executing assembly's metadata on disk.
    /// </summary>
    class VersionHelper
    {
        public static string Version => AssemblyName.GetAssemblyName(Assembly.GetExecutingAssembly().Location).Version.ToString();

        /// <summary>
        /// Throws if the assembly carries no AssemblyProductAttribute.
        /// </summary>
        public static string Product => ((AssemblyProductAttribute)System.Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyProductAttribute), false)).Product;

        public static string Name => AssemblyName.GetAssemblyName(Assembly.GetExecutingAssembly().Location).FullName;

        public static string ProductVersion => Product + " " + Version;
    }
}
