/*
 * Finds each type that carries attribute T, searching T's own assembly and every already loaded
 * assembly that the entry assembly references, and returns one new instance of each.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Prisanix.Reflection
{
    public static class Reflection
    {
        public static List<T> Speculate<T>() where T : class
        {
            var assembly = System.Reflection.Assembly.GetEntryAssembly();
            var referencedAssemblies = assembly!.GetReferencedAssemblies();
            List<Assembly> assemblyList = new List<Assembly>();
            var myAssembly = typeof(T).Assembly;
            assemblyList.Add(myAssembly);

            foreach (var item in referencedAssemblies)
            {
                // Only assemblies already loaded into the domain are searched; a referenced
                // assembly that is not loaded yet is not loaded here, so its types are missed.
                var items = AppDomain.CurrentDomain.GetAssemblies().Where(loaded => loaded.FullName == item.FullName);
                if (items.Any())
                    foreach (var element in items)
                        assemblyList.Add(element);
            }

            var types = assemblyList.SelectMany(s => s.GetTypes()).Where(p => p.GetCustomAttributes(typeof(T), true) != null);
            // Types count when they carry T or an attribute derived from it, inherited ones
            // included; the assembly list is not deduplicated, so an assembly listed twice yields
            // its types twice.
            var items1 = types.Where(p => p.GetCustomAttributes(typeof(T), true).Length > 0);

            List<T> services = new List<T>();
            foreach (var item in items1)
            {
                // Each matching type needs a public parameterless constructor and must itself be a
                // T, otherwise creation or the cast throws and the whole call fails.
                var service = Activator.CreateInstance(item);
                services.Add((T)service!);
            }
            return services;
        }
    }
}
