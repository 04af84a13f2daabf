/*
 * Finds classes that carry a given attribute and returns them as pairs of assembly path and type
 * full name. It can read the metadata of .dll and .exe files under a directory without running
 * them, and it reflects over assemblies already loaded in the process. The disk scan builds a
 * MetadataLoadContext whose resolver list merges core runtime assemblies, loaded assemblies and
 * the scanned files, reduced to one path per simple assembly name. Disk results are gathered
 * first, so a type found both on disk and in memory keeps its disk path. Small reflection helpers
 * then collect static methods marked with an attribute and invoke static methods by name.
 */
using System.Reflection;

namespace Mirinex.StartupSequenceRunner
{
    /// <summary>
    /// Třída obsahující pomocné metody pro hledání tříd s určitým atributem a získání verze knihovny.
    /// </summary>
    internal class HelperStuff
    {
        /// <summary>
        /// Vrátí seznam tříd s atributem <see cref="InitStartupSequenceAttribute"/>.
        /// </summary>
        /// <param name="includedUnloadedOnDisk">Zda se mají zahrnout třídy i z assembly na disku, které nejsou načteny v paměti.</param>
        /// <returns><see cref="List{T}"/> dvojic (<see cref="string"/>, <see cref="string"/>), kde první hodnota je cesta ke zdrojové knihovně a druhá je název třídy.</returns>
        internal static List<(string, string)> GetClassesWithAttributeControlledStart(bool includedUnloadedOnDisk)
        {
            // Delegates with InitStartupSequenceAttribute as the target, so callers get disk
            // results first and loaded-assembly results after them.
            return GetClassesWithAttribute(typeof(InitStartupSequenceAttribute), includedUnloadedOnDisk);
        }

        /// <summary>
        /// Searches for classes with a specified attribute in all loaded assemblies and optionally also on the disk.
        /// Performance issues are expected, as it uses reflection to inspect types and their attributes.
        /// </summary>
        /// <param name="attributeType"></param>
        /// <param name="includedUnloadedOnDisk"></param>
        /// <returns></returns>
        internal static List<(string, string)> GetClassesWithAttribute(Type attributeType, bool includedUnloadedOnDisk)
        {
            var results = new List<(string AssemblyPath, string TypeFullName)>();

            // Disk scan
            if (includedUnloadedOnDisk)
                results = FindTypesWithAttribute(attributeType).ToList();

            // 1) Načti všechny typy ze všech sestavení (bezpečně)
            var allTypes = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic && !string.IsNullOrEmpty(a.FullName))
                .SelectMany(a =>
                {
                    // Types the disk scan already reported are dropped here by ordinal full-name
                    // match, so their disk path wins. When an assembly cannot load all its types,
                    // ReflectionTypeLoadException still carries the ones that loaded, with nulls
                    // for the failures. Those nulls are filtered out so that one broken type does
                    // not hide the rest of the assembly.
                    try { return a.GetTypes().Where(m => !results.Any(r => r.TypeFullName.Equals(m.FullName, StringComparison.Ordinal))); }
                    catch (ReflectionTypeLoadException ex) { return ex.Types.Where(t => t != null)!.Where(m => !results.Any(r => r.TypeFullName.Equals(m.FullName, StringComparison.Ordinal))); }
                })!
                .ToArray();

            // 2) Vyfiltruj jen ty typy, které mají tento atribut
            var decorated = allTypes
                .Where(t => t.GetCustomAttributes(attributeType, inherit: true).Any())
                .ToList();
            // Unlike the disk scan, GetCustomAttributes with inherit: true also matches classes
            // that only inherit the attribute from a base class. A full name already present is
            // skipped, so a type with the same full name loaded twice yields one entry, for the
            // first assembly seen.
            foreach (var t in decorated)
                if (!results.Any(m => m.TypeFullName.Equals(t.FullName ?? t.Name, StringComparison.Ordinal)))
                    results.Add((t.Assembly.Location, t.FullName ?? t.Name));
            // Order is disk entries first, in file enumeration order, then entries from loaded
            // assemblies, whose path is whatever Assembly.Location reports.
            return results;

        }

        /// <summary>
        /// Finds all types with an attribute whose FULL NAME equals <paramref name="attributeFullName"/>
        /// (e.g. "MyApp.Features.FeatureAttribute"). Scans .dll/.exe on disk without loading them as runtime assemblies.
        /// Also matches attributes by their short name.
        /// </summary>
        /// <param name="attributeFullName">Full name of the attribute to match.</param>
        /// <param name="rootDir">Root directory to scan recursively (defaults to current base directory).</param>
        /// <returns>List of (DeclaringAssemblyPath, TypeFullName).</returns>
        internal static IReadOnlyList<(string AssemblyPath, string TypeFullName)> FindTypesWithAttribute(string attributeFullName,string? rootDir = null)
        {
            // Rejects null, empty and whitespace-only names before any disk access.
            if (string.IsNullOrWhiteSpace(attributeFullName))
                throw new ArgumentException("attributeFullName must be non-empty", nameof(attributeFullName));

            // The default root is the application's base directory, and it is scanned together
            // with all its subfolders.
            rootDir ??= AppContext.BaseDirectory;
            Main.logger.Debug("Searching for types with attribute {attributeFullName} in assemblies under {rootDir}",attributeFullName,rootDir);

            var assemblies = EnumerateDotNetAssemblies(rootDir);
            Main.logger.Info("Found {found} assemblies to scan.", assemblies.Count());

            // MLC základ: Core runtime + aktuální AppContext + soubory, které hodláme skenovat
            var baseTrusted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var results = new List<(string AssemblyPath, string TypeFullName)>();

            // The resolver must be able to locate the assemblies that scanned files reference,
            // including the core library. Otherwise reading a type or attribute that points
            // elsewhere can fail, and that file is skipped by the catch below.
            AddRuntimeAssemblies(baseTrusted);                       // System.Private.CoreLib, System.Console, ...
            AddCurrentlyLoadedAssemblies(baseTrusted);               // projekt + závislosti v procesu
            // The scanned files themselves are added so that references between them resolve.
            foreach (var p in assemblies) baseTrusted.Add(p);        // to, co chceme reálně skenovat

            // Deduplikuj podle jména assembly (vynechá referenční assembly)
            IEnumerable<string> mlcList = DeduplicateByIdentity(baseTrusted);

            // MetadataLoadContext needs the simple name of the assembly that defines
            // System.Object. It is taken from the running runtime, and the runtime-directory
            // preference in DeduplicateByIdentity keeps the running copy in the resolver list.
            var platformAssemblyName = typeof(object).Assembly.GetName().Name!;
            var resolver = new PathAssemblyResolver(mlcList);
            // Disposing the context at method end releases every file it opened; only strings
            // leave it, so no metadata-only Type outlives it.
            using var mlc = new MetadataLoadContext(resolver, platformAssemblyName);

            // A failure anywhere inside one file, from a non-.NET image to an unresolvable
            // dependency, skips the rest of that file. Matches added before the failure stay in
            // the results.
            foreach (var asmPath in assemblies)
            {
                try
                {
                    // Rychlý preskok souborů, které nejsou .NET
                    _ = AssemblyName.GetAssemblyName(asmPath);

                    // Loading into the metadata context reads metadata only: no code from the file
                    // runs and no static constructors are triggered.
                    Assembly asm = mlc.LoadFromAssemblyPath(asmPath);

                    foreach (var type in SafeGetTypes(asm))
                    {
                        // Interfaces, structs and enums are never reported.
                        if (!type.IsClass) continue;

                        // Projdi jen CustomAttributeData – žádné instanciace atributů
                        bool has = type.GetCustomAttributesData().Any(a =>
                        {
                            // Attribute data is compared by name rather than by Type identity,
                            // because metadata-context types are distinct objects from runtime
                            // types.
                            var full = a.AttributeType.FullName ?? a.AttributeType.Name;

                            if (full.Equals(attributeFullName, StringComparison.Ordinal))
                                return true;

                            // This falls back to the short name. For
                            // "Mirinex.StartupSequenceRunner.InitStartupSequenceAttribute" the
                            // last segment is "InitStartupSequenceAttribute", so an attribute with
                            // that simple name in any namespace also matches.
                            var last = attributeFullName.Contains('.') ? attributeFullName.Split('.').Last() : attributeFullName;
                            return a.AttributeType.Name.Equals(last, StringComparison.Ordinal);
                        });

                        // The recorded path is the scanned file the class came from, not the
                        // assembly that declares the attribute.
                        if (has) results.Add((asmPath, type.FullName ?? type.Name));
                    }
                }
                catch
                {
                    // ne-.NET nebo nečitelné DLL – přeskoč
                }
            }

            return results;
        }


       /// <summary>
       /// Keeps one path per simple assembly name for the resolver, preferring a copy from the
       /// runtime directory and otherwise the higher version. Files under any ref folder are left
       /// out, and files without readable assembly metadata are skipped.
       /// </summary>
       private static IEnumerable<string> DeduplicateByIdentity(IEnumerable<string> paths)
        {
            var runtimeDir = System.Runtime.InteropServices.RuntimeEnvironment.GetRuntimeDirectory();

            // The runtime test is a case-insensitive prefix check; an empty runtime directory
            // makes every path count as non-runtime.
            bool IsRuntime(string p)
                => !string.IsNullOrEmpty(runtimeDir) &&
                   p.StartsWith(runtimeDir, StringComparison.OrdinalIgnoreCase);

            var byName = new Dictionary<string, (Version? Version, string Path, bool IsRuntime)>(StringComparer.OrdinalIgnoreCase);

            foreach (var p in paths)
            {
                try
                {
                    // Paths are normalized to forward slashes and lower case only for this test,
                    // so a folder named ref at any depth, such as packs/x/ref/net6.0, excludes the
                    // file.
                    var norm = p.Replace('\\', '/').ToLowerInvariant();
                    if (norm.Contains("/ref/")) continue; // reference assembly vynech

                    // Reading the assembly name opens the file; non-.NET files throw
                    // BadImageFormatException and fall into the catch below.
                    var an = AssemblyName.GetAssemblyName(p);
                    var name = an.Name!;
                    var ver = an.Version ?? new Version(0, 0, 0, 0);
                    var runtime = IsRuntime(p);

                    if (!byName.TryGetValue(name, out var cur))
                    {
                        byName[name] = (ver, p, runtime);
                        continue;
                    }
                    
                    // vyber lepší: preferuj assembly z runtime adresáře, jinak vyšší verzi
                    var better =
                        (!cur.IsRuntime && runtime) ||                   // dosavadní není z runtime, aktuální ano
                        (cur.IsRuntime == runtime && ver > cur.Version);

                    if (better)
                        byName[name] = (ver, p, runtime);
                }
                catch (BadImageFormatException)
                {
                    // hezky pojmenované "ne-.NET" soubory – přeskoč
                }
                catch (FileLoadException)
                {
                    // nejsou assembly metadata → přeskoč
                }
            }

            return byName.Values.Select(v => v.Path).Distinct(StringComparer.OrdinalIgnoreCase);
        }


        /// <summary>
        /// Convenience overload that uses the attribute type's full name for you.
        /// </summary>
        internal static IReadOnlyList<(string AssemblyPath, string TypeFullName)> FindTypesWithAttribute(Type attributeType,string? rootDir = null)
        {
            // Falls back to Name when FullName is null, and throws ArgumentNullException only for
            // a null type.
            var fullName = attributeType?.FullName ?? attributeType?.Name ??
                           throw new ArgumentNullException(nameof(attributeType));
            return FindTypesWithAttribute(fullName, rootDir);
        }

        // --- helpers ---

        private static IEnumerable<string> EnumerateDotNetAssemblies(string rootDir)
        {
            var files = Directory.EnumerateFiles(rootDir, "*.*", SearchOption.AllDirectories)
                .Where(p =>
                {
                    // Extensions are compared case-insensitively, so .DLL and .Exe files are
                    // included. Native DLLs pass this filter and are weeded out later when their
                    // metadata cannot be read.
                    var ext = Path.GetExtension(p);
                    return string.Equals(ext, ".dll", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(ext, ".exe", StringComparison.OrdinalIgnoreCase);
                });

            // Dedupe: distinct by path (case-insensitive)
            return files.Distinct(StringComparer.OrdinalIgnoreCase);
        }

        // Zajisti základ (System.Private.CoreLib a pár běžných knihoven)
        private static void AddRuntimeAssemblies(HashSet<string> set)
        {
            // Přidej jádro a pár běžných knihoven
            var trustedish = new[]
            {
                typeof(object).Assembly,               // System.Private.CoreLib
                typeof(Console).Assembly,              // System.Console
                typeof(Enumerable).Assembly,           // System.Linq
                typeof(Uri).Assembly,
                typeof(System.Collections.Generic.List<>).Assembly,
                typeof(System.Runtime.GCSettings).Assembly
            };
            // Several of these types share one assembly, since List<> and GCSettings live in the
            // same core library as object. The HashSet collapses their identical locations.
            foreach (var a in trustedish)
            {
                // Dynamic assemblies and those with an empty Location have no file to resolve
                // from, so they are left out.
                try { if (!a.IsDynamic && !string.IsNullOrEmpty(a.Location)) set.Add(a.Location); }
                catch { /* ignore */ }
            }
        }

        private static void AddCurrentlyLoadedAssemblies(HashSet<string> set)
        {
            // Adds every file-backed assembly of the process, so dependencies the application
            // already uses can be resolved during the disk scan.
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                try { if (!a.IsDynamic && !string.IsNullOrEmpty(a.Location)) set.Add(a.Location); }
                catch { /* ignore */ }
            }
        }

        /// <summary>
        /// Returns all types of an assembly, or, when some fail to load, only those that did, so
        /// callers can keep scanning a partly broken assembly.
        /// </summary>
        private static IEnumerable<Type> SafeGetTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // Některé typy nelze načíst (chybějící závislosti apod.) → zkus to brát parciálně
                return ex.Types.Where(t => t != null)!;
            }
        }

        /// <summary>
        /// Metoda vraci verzi konkrétní knihovny (assembly), ve který je definována zadaná třída.
        /// </summary>
        /// <param name="member">Typ nebo třída, ze kterého se má získat verze knihovny.</param>
        /// <returns>Verze knihovny jako <see cref="Version"/>.</returns>
        internal static Version GetVersionOfLibrary(Type member)
        {
            // Returns the version stored in the name of the assembly that defines the type; the
            // null-forgiving operator assumes a version is present.
            return member.Assembly.GetName().Version!;
        }

        /// <summary>
        /// Vrátí slovník statických metod s atributem typu <typeparamref name="T"/> z daného typu.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="member"></param>
        internal static Dictionary<MemberInfo, T> GetAvailableControlledStartMethods<T>(Type member) where T : Attribute
        {
            var results = new Dictionary<MemberInfo, T>();
            // Without FlattenHierarchy, these flags return only static methods declared on the
            // type itself; instance methods are never collected.
            foreach (var method in member.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                // GetCustomAttributes instantiates each attribute, so attribute constructors run
                // here.
                foreach (var attr in method.GetCustomAttributes(true))
                {
                    if (attr is T methodAttribute)
                    {
                        // Add would throw ArgumentException if one method carried two instances of
                        // T; StartupSequenceAttribute allows only one per method.
                        results.Add(method, methodAttribute);
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Method executes a method by its name on the specified type.
        /// </summary>
        /// <param name="method"></param>
        internal static void ExecuteMethod(MemberInfo method)
        {

            // Looks the method up again by name on ReflectedType with public and non-public static
            // binding, as GetAvailableControlledStartMethods collects both, and no arguments.
            // Overloads are chosen by the binder against an empty argument list.
            method.ReflectedType!.InvokeMember(method.Name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.InvokeMethod,
                null, null, null);
        }
        /// <summary>
        /// As the previous one, it can execute a method with parameters as null.
        /// </summary>
        /// <param name="method"></param>
        internal static void ExecuteMethodWithParameters(MemberInfo method, params object[] parameters)
        {
            // Same lookup, but the binder picks the overload that fits the given arguments;
            // passing none behaves like ExecuteMethod.
            method.ReflectedType!.InvokeMember(method.Name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.InvokeMethod,
                null, null, parameters);
        }
    }
}
