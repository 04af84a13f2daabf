/*
 * Runs the startup sequence. It asks HelperStuff for classes marked InitStartupSequenceAttribute,
 * loads each class's assembly into the default load context, and gathers its static methods marked
 * StartupSequenceAttribute. It then calls them one after another from highest to lowest Priority,
 * timing and logging each call. A returned Task, ValueTask or other awaitable is awaited before
 * the next method starts, so async steps never overlap. The continueOnError flag decides whether a
 * failing load, type lookup or method is logged and skipped, or turned into an
 * InvalidOperationException that ends the sequence.
 */
using System.Diagnostics;
using System.Reflection;
using Serilog;
using Mirinex.Log;
using Mirinex.DT;

namespace Mirinex.StartupSequenceRunner
{
    /// <summary>
    /// Main class for the Mirinex Startup Sequence Runner.
    /// </summary>
    public class Main
    {
        /// <summary>
        /// Method that calls all methods with the <see cref="StartupSequenceAttribute"/> attribute in classes with the <see cref="InitStartupSequenceAttribute"/> attribute.
        /// </summary>
        /// <param name="includedUnloadedAssembliesOnDisk">Whether to include classes from assemblies on disk that are not loaded in memory.</param>
        /// <param name="continueOnError"></param>
        /// <param name="ct">Cancellation token.</param>
        /// <returns></returns>
        /// <exception cref="InvalidOperationException"></exception>
        public static async Task CallStartupSequenceMethodsAsync(bool includedUnloadedAssembliesOnDisk, bool continueOnError = true, CancellationToken ct = default)
        {
            logger.Verbose("Entering CallStartupSequenceMethodsAsync");

            var foundClasses = HelperStuff.GetClassesWithAttributeControlledStart(includedUnloadedAssembliesOnDisk);
            logger.Debug("Found {classesCount} classes with " + typeof(InitStartupSequenceAttribute).FullName +" attribute.",foundClasses.Count);
            // Odstranit duplicitní záznamy podle FullName typu

            var uniqueFoundClasses = foundClasses
                .Where(x => !string.IsNullOrWhiteSpace(x.Item1)
                            && !string.IsNullOrWhiteSpace(x.Item2))
                .DistinctBy(m => m.Item2)
                .ToList();

            // The filter above drops entries with a blank path or type name, such as a loaded
            // assembly whose Location is empty. DistinctBy keeps the first entry per type full
            // name.
            logger.Debug("Deduplicated to {classesCount} classes with " + typeof(InitStartupSequenceAttribute).FullName + " attribute.", uniqueFoundClasses.Count);

            // Caches loaded assemblies by path, case-insensitively, so several marked classes from
            // one file load it only once.
            var asmCache = new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);
            // Keyed by method object, so a method reached twice runs once; TryAdd keeps the first
            // attribute seen.
            var methodsToRun = new Dictionary<MemberInfo, StartupSequenceAttribute>();

            foreach (var (asmPath, typeFullName) in uniqueFoundClasses)
            {
                // This check and the one before each method call sit outside the try blocks, so
                // OperationCanceledException always reaches the caller, even with continueOnError.
                // The token is never passed to the startup methods themselves.
                ct.ThrowIfCancellationRequested();

                // Načíst assembly
                Assembly asm;
                try
                {
                    if (!asmCache.TryGetValue(asmPath, out asm!))
                    {
                        // Unlike the metadata-only disk scan, this makes the assembly's code
                        // usable in the process.
                        asm = System.Runtime.Loader.AssemblyLoadContext.Default.LoadFromAssemblyPath(asmPath);
                        asmCache[asmPath] = asm;
                    }
                }
                catch (Exception ex)
                {
                    if (!continueOnError)
                        throw new InvalidOperationException($"Failed to load assembly '{asmPath}'.", ex);
                    logger.Warning("Cannot load assembly {assembly}: {exception}",asmPath,ex.Message);
                    continue;
                }

                // Získat typ
                Type? type;
                try
                {
                    // The lookup is case-sensitive and returns null instead of throwing; nested
                    // types are matched in the '+' form that FullName produced during the scan.
                    type = asm.GetType(typeFullName, throwOnError: false, ignoreCase: false);
                    if (type is null)
                    {
                        logger.Warning("Type {Type} not found in {assembly}.",typeFullName,asmPath);
                        continue; // typ nezjištěn – přeskoč
                    }
                }
                catch (Exception ex)
                {
                    if (!continueOnError)
                        throw new InvalidOperationException($"Failed to get type '{typeFullName}'.", ex);
                    logger.Error("Cannot get type {Type}: {exception}",typeFullName,ex.Message);
                    continue;
                }

                // Vyhledat metody s atributem
                var foundMethods = HelperStuff.GetAvailableControlledStartMethods<StartupSequenceAttribute>(type);
                logger.Debug("Found {methodCount} methods with ControlledStartAttribute in type {typeFullName}.",foundMethods.Count,typeFullName);
                foreach (KeyValuePair<MemberInfo, StartupSequenceAttribute> el in foundMethods)
                    methodsToRun.TryAdd(el.Key, el.Value);
            }

            // Setřídit podle priority a spustit
            var sortedMethods = methodsToRun
                .OrderByDescending(o => o.Value.Priority)
                .ToList();

            // OrderByDescending is stable, so methods with equal Priority keep discovery order;
            // for example, priorities 0, 100, 50 run as 100, 50, 0.
            foreach (var methodToRun in sortedMethods)
            {
                // The cast holds because only methods returned by GetMethods are collected.
                var method = (MethodInfo)methodToRun.Key;

                ct.ThrowIfCancellationRequested();

                if (!string.IsNullOrEmpty(methodToRun.Value.TextToLog))
                    logger.Info("{text:l}", methodToRun.Value.TextToLog);
                logger.Debug("Executing {Type}.{method}() ...", method.DeclaringType!.FullName,method.Name);
                // The timer covers both the invocation and the await of any returned awaitable.
                var sw = new StopWatchEx();
                sw.Start();
                try
                {
                    // Pokud metoda vrací Task/ValueTask, pokusíme se ji awaitnout
                    var result = method.Invoke(null, null);
                    // An async method that throws returns a faulted task instead of throwing from
                    // Invoke. Its exception therefore surfaces at this await and is handled by the
                    // general catch below, not the TargetInvocationException one.
                    await AwaitCompletionAsync(result).ConfigureAwait(false);

                    sw.Stop();
                    // ExactElapsedMiliseconds divided by 1000 gives seconds; for example, 1500
                    // becomes 1.5.
                    logger.Info("Done {Type}.{method}() in {sec:} s", method.DeclaringType!.FullName, method.Name, sw.ExactElapsedMiliseconds / 1000d);
                }
                catch (TargetInvocationException tie) when (tie.InnerException is not null)
                {
                    // Výjimka uvnitř metody
                    sw.Stop();
                    // Reflection wraps exceptions thrown by a synchronous method in
                    // TargetInvocationException. The inner exception is logged and, when stopping
                    // on error, becomes the cause of the new exception.
                    logger.Error("error {Type}.{method}() in {sec} s. Failure: {exception}", method.DeclaringType!.FullName, method.Name, sw.ExactElapsedMiliseconds / 1000d,tie.InnerException.Message);
                    if (!continueOnError)
                        throw new InvalidOperationException($"Method {method.DeclaringType!.FullName}.{method.Name}() failed: {tie.InnerException.Message}", tie.InnerException);
                }
                catch (Exception ex)
                {
                    sw.Stop();
                    // Reaches here for async failures and for reflection errors, such as a marked
                    // method that takes parameters, which makes Invoke with no arguments throw
                    // TargetParameterCountException.
                    logger.Error("error {Type}.{method}() in {sec} s. Failure: {exception}", method.DeclaringType!.FullName, method.Name, sw.ExactElapsedMiliseconds / 1000d,ex.Message);
                    if (!continueOnError)
                        throw new InvalidOperationException($"Method {method.DeclaringType!.FullName}.{method.Name}() failed: {ex.Message}", ex);
                }
            }
        }

    /// <summary>
    /// Pomocná metoda, která počká na Task/ValueTask (pokud existuje)
    /// </summary>
    private static async Task AwaitCompletionAsync(object? result)
    {
        // A null result, from a void method or one returning null, means there is nothing to
        // await.
        if (result is null) return;

        switch (result)
        {
            // Also covers Task<T>, which derives from Task.
            case Task t:
                await t.ConfigureAwait(false);
                return;
            
            default:
                // Value tasks arrive boxed, so they are converted with AsTask through reflection
                // and then awaited like any Task.
                var type = result.GetType();

                // non-generic ValueTask
                if (type.FullName == "System.Threading.Tasks.ValueTask")
                {
                    var asTask = type.GetMethod("AsTask", BindingFlags.Public | BindingFlags.Instance);
                    if (asTask is not null)
                    {
                        var task = (Task)asTask.Invoke(result, null)!;
                        await task.ConfigureAwait(false);
                        return;
                    }
                }

                // generic ValueTask<T>
                if (type.IsValueType && type.FullName is not null && type.FullName.StartsWith("System.Threading.Tasks.ValueTask`1", StringComparison.Ordinal))
                {
                    var asTask = type.GetMethod("AsTask", BindingFlags.Public | BindingFlags.Instance);
                    if (asTask is not null)
                    {
                        var taskObj = asTask.Invoke(result, null)!; // Task<T>
                        await ((Task)taskObj).ConfigureAwait(false);
                        return;
                    }
                }
                // Obecný awaitable (C# 7 pattern): má metodu GetAwaiter()
                var getAwaiter = type.GetMethod("GetAwaiter", BindingFlags.Public | BindingFlags.Instance, Type.EmptyTypes);
                // Fallback for any type with a public parameterless GetAwaiter instance method; a
                // GetAwaiter defined as an extension method is not found by this lookup.
                if (getAwaiter is not null)
                {
                    var awaiter = getAwaiter.Invoke(result, null);
                    // An awaiter without INotifyCompletion, or a type with no GetAwaiter at all,
                    // is treated as already finished, and the method returns without waiting.
                    if (awaiter is System.Runtime.CompilerServices.INotifyCompletion) // awaiter podporuje OnCompleted
                    {
                        // The completion source bridges the callback-based awaiter to a Task, so
                        // success or the exception from GetResult surfaces at the await below.
                        var tcs = new TaskCompletionSource<object?>();
                        try
                        {
                            // Dynamic binding calls IsCompleted, GetResult and OnCompleted on
                            // whatever awaiter type the runtime value has.
                            dynamic a = awaiter;
                            if (a.IsCompleted)
                            {
                                // dokončen synchronně
                                a.GetResult();
                                tcs.SetResult(null);
                            }
                            else
                            {
                                // The callback may run on another thread; GetResult is called
                                // there, and any exception it throws faults the completion source.
                                a.OnCompleted(new Action(() =>
                                {
                                    try
                                    {
                                        a.GetResult();
                                        tcs.SetResult(null);
                                    }
                                    catch (Exception ex)
                                    {
                                        tcs.SetException(ex);
                                    }
                                }));
                            }
                        }
                        catch (Exception ex)
                        {
                            // Errors while querying or subscribing, including a GetResult that
                            // throws on an already completed awaiter, fault the source as well.
                            tcs.SetException(ex);
                        }

                        await tcs.Task.ConfigureAwait(false);
                        return;
                    }
                }
                return;
        }
    }

        /// <summary>
        /// Checks a method for an attribute by comparing full type names from its
        /// CustomAttributeData, so no attribute instance is created. Unlike the disk scan, it does
        /// not fall back to short names, and any exception during the check yields false.
        /// </summary>
        private static bool HasAttributeByName(MethodInfo m, Type attributeType)
        {
            var attrName = attributeType.FullName ?? attributeType.Name;

            try
            {
                foreach (var data in m.GetCustomAttributesData())
                {
                    // může být null v extrémních případech👇 ochrana
                    var n = data?.AttributeType?.FullName ?? data?.AttributeType?.Name;
                    if (n == null) continue;

                    if (string.Equals(n, attrName, StringComparison.Ordinal))
                        return true;
                }
                return false;
            }
            catch
            {
                // pokud by převod selhal, bezpečně ignorujeme
                return false;
            }
        }

        /// <summary>
        /// Shared logger, also used by HelperStuff's disk scan; it is created when Main's static
        /// fields are initialized.
        /// </summary>
        internal static Logger logger = Logger.CreateLogger("Mirinex.StartupSequenceRunner");
    }
}
