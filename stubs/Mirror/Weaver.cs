// Stand-in for Mirror's weaver: where Mirror rewrites the game's remote-call methods at build time, this patches
// them at run time with Harmony prefixes. [Command] goes to the server, [ClientRpc] to the clients that see the
// object, [Server]/[ServerCallback] and [Client]/[ClientCallback] run only where a server / a client is active.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Mirror
{
    internal enum CallKind { Command, ClientRpc, Server, Client }

    internal sealed class RemoteCall
    {
        public CallKind Kind;
        public string Key;
        public MethodInfo Method;
        public ParameterInfo[] Parameters;
        public bool RequiresAuthority;
    }

    internal static class Weaver
    {
        static readonly object gate = new object();
        static readonly Harmony harmony = new Harmony("network.standin.weaver");
        static readonly Dictionary<IntPtr, RemoteCall> byHandle = new Dictionary<IntPtr, RemoteCall>();
        internal static readonly Dictionary<string, RemoteCall> byKey = new Dictionary<string, RemoteCall>();
        static readonly string[] skipped = { "System", "Microsoft", "mscorlib", "netstandard", "UnityEngine", "Mirror",
            "0Harmony", "Harmony", "MonoMod", "Mono.", "xunit", "testhost", "NuGet" };
        static bool started;

        // Set while the stand-in itself runs a patched method (a received call), so its prefix lets it through.
        [ThreadStatic] static IntPtr running;

        public static void Ensure()
        {
            lock (gate)
            {
                if (started) return;
                started = true;
                AppDomain.CurrentDomain.AssemblyLoad += (_, e) => Patch(e.LoadedAssembly);
                foreach (var a in AppDomain.CurrentDomain.GetAssemblies()) Patch(a);
            }
        }

        static void Patch(Assembly assembly)
        {
            lock (gate)
            {
                string name = assembly.GetName().Name ?? "";
                if (assembly.IsDynamic || skipped.Any(s => name == s || name.StartsWith(s + ".") || (s.EndsWith(".") && name.StartsWith(s))))
                    return;
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                const BindingFlags flags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
                foreach (var m in types.SelectMany(t => t.GetMethods(flags)))
                {
                    var call = Describe(m);
                    // Generic remote methods are skipped without a message here, whereas Mirror's
                    // weaver rejects a generic Command or ClientRpc at build time with an error.
                    if (call == null || m.IsAbstract || m.ContainsGenericParameters || byHandle.ContainsKey(m.MethodHandle.Value)) continue;
                    byHandle[m.MethodHandle.Value] = call;
                    byKey[call.Key] = call;
                    var prefix = m.ReturnType == typeof(void) ? nameof(PrefixVoid) : nameof(Prefix);
                    try { harmony.Patch(m, prefix: new HarmonyMethod(typeof(Weaver).GetMethod(prefix, BindingFlags.Static | BindingFlags.NonPublic))); }
                    catch (Exception e) { Debug.LogError($"Cannot patch {call.Key}: {e.Message}"); }
                }
            }
        }

        static RemoteCall Describe(MethodInfo m)
        {
            CallKind kind;
            var command = m.GetCustomAttribute<CommandAttribute>();
            if (command != null) kind = CallKind.Command;
            else if (m.IsDefined(typeof(ClientRpcAttribute))) kind = CallKind.ClientRpc;
            else if (m.IsDefined(typeof(ServerAttribute)) || m.IsDefined(typeof(ServerCallbackAttribute))) kind = CallKind.Server;
            else if (m.IsDefined(typeof(ClientAttribute)) || m.IsDefined(typeof(ClientCallbackAttribute))) kind = CallKind.Client;
            else return null;
            var ps = m.GetParameters();
            string key = $"{m.DeclaringType.FullName}.{m.Name}({string.Join(",", ps.Select(p => p.ParameterType.FullName))})";
            return new RemoteCall { Kind = kind, Key = key, Method = m, Parameters = ps, RequiresAuthority = command?.requiresAuthority ?? false };
        }

        static bool PrefixVoid(object __instance, object[] __args, MethodBase __originalMethod)
        {
            object ignored = null;
            return Prefix(__instance, __args, __originalMethod, ref ignored);
        }

        static bool Prefix(object __instance, object[] __args, MethodBase __originalMethod, ref object __result)
        {
            var handle = __originalMethod.MethodHandle.Value;
            if (running == handle) { running = IntPtr.Zero; return true; }
            if (!byHandle.TryGetValue(handle, out var call)) return true;
            switch (call.Kind)
            {
                case CallKind.Server:
                case CallKind.Client:
                    // When no server (or client) is active, a [Server] or [Client] method quietly
                    // returns its default value here, whereas Mirror's weaver logs a warning for
                    // [Server] and [Client] and stays silent only for [ServerCallback] and
                    // [ClientCallback].
                    if (call.Kind == CallKind.Server ? NetworkServer.active : NetworkClient.active) return true;
                    var type = ((MethodInfo)__originalMethod).ReturnType;
                    __result = type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
                    return false;
                case CallKind.Command:
                    if (NetworkServer.active)
                    {
                        for (int i = 0; i < __args.Length; i++)
                            if (__args[i] == null && call.Parameters[i].ParameterType == typeof(NetworkConnectionToClient))
                                __args[i] = NetworkServer.localConnection;
                        Run(call, __instance, __args);
                    }
                    else if (__instance is NetworkBehaviour b && NetworkClient.isConnected && b.isClient) NetworkClient.SendCommand(b, call, __args);
                    else Debug.LogWarning($"Command {call.Method.Name} called without an active client on a spawned object");
                    return false;
                default: // ClientRpc
                    // A ClientRpc called without an active server is dropped silently here,
                    // whereas Mirror logs an error for it.
                    if (!NetworkServer.active || !(__instance is NetworkBehaviour rb)) return false;
                    if (NetworkServer.SendRpc(rb, call, __args)) Run(call, __instance, __args);
                    return false;
            }
        }

        // Runs a patched method for real; an exception in it is logged, as Mirror does for remote calls.
        internal static void Run(RemoteCall call, object target, object[] args)
        {
            running = call.Method.MethodHandle.Value;
            try { call.Method.Invoke(call.Method.IsStatic ? null : target, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            catch (Exception e) { Debug.LogException(e); }
            finally { running = IntPtr.Zero; }
        }
    }
}
