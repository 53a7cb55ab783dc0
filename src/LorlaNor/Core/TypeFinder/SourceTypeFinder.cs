using System.Reflection;

namespace LorlaNor.Core.TypeFinder
{
    public interface ISourceTypeFinder
    {
        IEnumerable<Type> FindClassesOfType(Type assignTypeFrom, string sourcePath, Type attributeType = null,
            string attributePropertyName = "", string attributeValue = "");

        IEnumerable<Type> FindClassesOfType(Type assignTypeFrom, IEnumerable<Assembly> assemblies);
    }

    /// <summary>Finds the concrete classes of a type in the plug-in assemblies under a folder.</summary>
    public class SourceTypeFinder : ISourceTypeFinder
    {
        private static readonly object Lock = new();

        /// <summary>
        /// Loads every DLL below sourcePath and keeps the classes assignable to the type (closed forms of an
        /// open generic count), and, with an attribute value given, whose attribute property equals it
        /// (ignoring case). An assembly the program already has is used as loaded, so plug-in types and
        /// the program's are the same types.
        /// </summary>
        public IEnumerable<Type> FindClassesOfType(Type assignTypeFrom, string sourcePath, Type attributeType = null,
            string attributePropertyName = "", string attributeValue = "")
        {
            var types = FindClassesOfType(assignTypeFrom, LoadAssemblies(sourcePath));
            if (attributeType == null || string.IsNullOrEmpty(attributeValue))
                return types;

            return types.Where(t => t.GetCustomAttributes(attributeType, false).Any(a =>
                string.Equals(attributeType.GetProperty(attributePropertyName)?.GetValue(a)?.ToString(), attributeValue,
                    StringComparison.OrdinalIgnoreCase))).ToList();
        }

        public IEnumerable<Type> FindClassesOfType(Type assignTypeFrom, IEnumerable<Assembly> assemblies)
        {
            var result = new List<Type>();
            foreach (var assembly in assemblies)
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types.Where(t => t != null).ToArray();
                }

                result.AddRange(types.Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition && IsAssignable(assignTypeFrom, t)));
            }

            return result;
        }

        private static bool IsAssignable(Type assignTypeFrom, Type type) => assignTypeFrom.IsGenericTypeDefinition
            ? type.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == assignTypeFrom)
            : assignTypeFrom.IsAssignableFrom(type);

        private static List<Assembly> LoadAssemblies(string sourcePath)
        {
            var assemblies = new List<Assembly>();
            if (string.IsNullOrEmpty(sourcePath) || !Directory.Exists(sourcePath))
                return assemblies;

            lock (Lock)
            {
                foreach (var file in Directory.GetFiles(sourcePath, "*.dll", SearchOption.AllDirectories))
                {
                    AssemblyName name;
                    try
                    {
                        name = AssemblyName.GetAssemblyName(file);
                    }
                    catch (BadImageFormatException)
                    {
                        continue;
                    }

                    var loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a =>
                        string.Equals(a.GetName().Name, name.Name, StringComparison.OrdinalIgnoreCase));
                    // An assembly the program already has from elsewhere (its own, or a shared
                    // dependency) is not loaded a second time and not searched.
                    if (loaded != null && !string.Equals(loaded.Location, Path.GetFullPath(file), StringComparison.Ordinal))
                        continue;

                    assemblies.Add(loaded ?? Assembly.LoadFrom(file));
                }
            }

            return assemblies;
        }
    }
}
