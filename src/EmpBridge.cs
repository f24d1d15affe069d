using System;
using System.Reflection;

namespace SelroTra.GTFOKillFeed
{
    // Reads the EMP state of the optional Inas07.EOSExt.EMP mod by reflection only, polling on a
    // cadence rather than subscribing to its events, so the plugin loads whether or not that mod is present.
    internal static class EmpBridge
    {
        /// <summary>
        /// Matched against the simple assembly name with ordinal, case-sensitive comparison.
        /// </summary>
        internal const string AssemblyName = "Inas07.EOSExt.EMP";
        internal const string HandlerTypeName = "EOSExt.EMP.Impl.Handlers.EMPPlayerHudHandler";
        private static PropertyInfo _instanceProperty;
        private static MethodInfo _isEmpedMethod;
        private static object _instance;
        /// <summary>
        /// Consecutive failed probes. Cleared on success and on Reset.
        /// </summary>
        private static int _failures;

        // Delivered to the plugin's diagnostics; failure reports are capped.
        internal static Action<string> Diagnostics;

        /// <summary>
        /// Not cleared by Reset, so the bind message appears once per process.
        /// </summary>
        private static bool _reportedBind;
        /// <summary>
        /// Caps failure reports at three until a successful probe follows a failure.
        /// </summary>
        private static int _reportedFailures;

        /// <summary>
        /// Bound also requires the Instance property. Available checks only the method.
        /// </summary>
        internal static bool Available => _isEmpedMethod != null;
        internal static bool IsEmped { get; private set; }

        internal static int Failures => _failures;
        internal static bool Bound => _isEmpedMethod != null && _instanceProperty != null;
        internal static bool HasInstance => _instance != null;

        private static void Report(string message, bool failure)
        {
            // Only failure reports are capped. Bind and recovery messages always go out.
            if (failure && _reportedFailures >= 3)
            {
                return;
            }
            if (failure)
            {
                _reportedFailures++;
            }
            try
            {
                Diagnostics?.Invoke(message);
            }
            catch
            {
                // A failing diagnostics sink must not break detection.
            }
        }

        // Drops all cached reflection state and schedules the next probe at `now`.
        internal static void Reset(float now)
        {
            _instanceProperty = null;
            _isEmpedMethod = null;
            _instance = null;
            _failures = 0;
            IsEmped = false;
            // A non-finite time schedules the probe at 0.
            _nextProbeAt = KillPolicy.IsFinite(now) ? now : 0f;
        }

        // `hideDuringEmp == false` short-circuits before any reflection.
        internal static void Poll(float now, bool hideDuringEmp)
        {
            if (!TeammateMarkPolicy.ShouldProbeEmp(hideDuringEmp))
            {
                IsEmped = false;
                // Clears the schedule, so re-enabling does not wait out an old backoff.
                _nextProbeAt = float.NegativeInfinity;
                return;
            }
            if (!TeammateMarkPolicy.IsProbeDue(now, _nextProbeAt))
            {
                return;
            }

            // Rebinds only when a reference is missing, e.g. after three failures in Defer cleared
            // them.
            if (_isEmpedMethod == null || _instanceProperty == null)
            {
                if (!TryBindFromAppDomain(out _instanceProperty, out _isEmpedMethod))
                {
                    Defer(now, bound: false, reason: "Inas07.EOSExt.EMP not loaded or handler shape missing");
                    return;
                }
                if (!_reportedBind)
                {
                    _reportedBind = true;
                    Report("emp bridge bound: EMPPlayerHudHandler.Instance/IsEMPed resolved", failure: false);
                }
            }

            // The instance is cached after the first read and is dropped only when failures reach
            // three.
            if (_instance == null && !TryReadInstance(_instanceProperty, out _instance))
            {
                Defer(now, bound: true, reason: "EMPPlayerHudHandler.Instance is null");
                return;
            }

            if (!TryInvoke(_isEmpedMethod, _instance, out bool emped))
            {
                Defer(now, bound: true, reason: "IsEMPed() threw or returned a non-bool");
                return;
            }

            if (_failures > 0)
            {
                Report("emp bridge recovered after " + _failures.ToString() + " failed probe(s)", failure: false);
                // A recovery re-opens the failure-report cap.
                _reportedFailures = 0;
            }
            IsEmped = emped;
            _failures = 0;
            _nextProbeAt = TeammateMarkPolicy.NextProbeAt(now, bound: true);
        }

        // Shared failure handler: clears the verdict, reports, backs off, and after repeated failures
        // drops the cached reflection state so the next probe binds afresh.
        private static void Defer(float now, bool bound, string reason)
        {
            IsEmped = false;
            _failures++;
            if (!bound)
            {
                _failures = Math.Max(_failures, 1);
            }
            // Backoff grows with the failure count through RetryDelay. A non-finite time counts
            // from 0.
            _nextProbeAt = (KillPolicy.IsFinite(now) ? now : 0f) + TeammateMarkPolicy.RetryDelay(_failures);
            Report("emp probe deferred: " + reason + ";failures=" + _failures.ToString(), failure: true);
            // A third failure in a row drops all cached reflection, so the next due probe binds
            // afresh.
            if (_failures >= 3)
            {
                _instance = null;
                _instanceProperty = null;
                _isEmpedMethod = null;
            }
        }

        // Finds the EOSExt.EMP assembly among the loaded ones by exact name and binds its handler.
        private static bool TryBindFromAppDomain(out PropertyInfo instanceProperty, out MethodInfo isEmpedMethod)
        {
            // Cleared first, because the caller writes these straight into the cached fields.
            instanceProperty = null;
            isEmpedMethod = null;
            Assembly[] assemblies;
            try
            {
                assemblies = AppDomain.CurrentDomain.GetAssemblies();
            }
            catch
            {
                return false;
            }
            for (int i = 0; i < assemblies.Length; i++)
            {
                Assembly candidate = assemblies[i];
                if (candidate == null) continue;
                string name;
                try
                {
                    name = candidate.GetName().Name;
                }
                catch
                {
                    continue;
                }
                // A same-named assembly that fails to bind does not end the search. The first one
                // that binds wins.
                if (!string.Equals(name, AssemblyName, StringComparison.Ordinal)) continue;
                if (TryBind(candidate, HandlerTypeName, out instanceProperty, out isEmpedMethod))
                {
                    return true;
                }
            }
            return false;
        }

        // Resolves the static Instance property and the IsEMPed() method, or refuses.
        internal static bool TryBind(Assembly assembly, string typeName,
                                     out PropertyInfo instanceProperty, out MethodInfo isEmpedMethod)
        {
            instanceProperty = null;
            isEmpedMethod = null;
            if (assembly == null || string.IsNullOrWhiteSpace(typeName)) return false;
            Type type;
            try
            {
                // Missing types come back as null. The catch covers load errors thrown while
                // resolving.
                type = assembly.GetType(typeName, throwOnError: false);
            }
            catch
            {
                return false;
            }
            if (type == null) return false;

            try
            {
                instanceProperty = type.GetProperty("Instance",
                    BindingFlags.Public | BindingFlags.Static);
                // Only a public, parameterless instance overload qualifies.
                isEmpedMethod = type.GetMethod("IsEMPed",
                    BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
            }
            catch
            {
                return false;
            }
            if (instanceProperty == null || isEmpedMethod == null) return false;
            // The return type must be exactly bool, so the result can be unboxed without
            // conversion.
            if (isEmpedMethod.ReturnType != typeof(bool)) return false;
            // The Instance property's type must accept the handler type itself.
            if (!instanceProperty.PropertyType.IsAssignableFrom(type)) return false;

            return true;
        }

        // Reads the static instance; an absent or null instance is a plain refusal, never an exception.
        private static bool TryReadInstance(PropertyInfo instanceProperty, out object instance)
        {
            instance = null;
            if (instanceProperty == null) return false;
            try
            {
                // A static property, so the target is null.
                instance = instanceProperty.GetValue(null);
            }
            catch
            {
                return false;
            }
            return instance != null;
        }

        // Invokes IsEMPed and refuses a null, a throw, or a non-bool result.
        internal static bool TryInvoke(MethodInfo isEmpedMethod, object instance, out bool emped)
        {
            emped = false;
            if (isEmpedMethod == null || instance == null) return false;
            object value;
            try
            {
                value = isEmpedMethod.Invoke(instance, null);
            }
            catch
            {
                // Exceptions thrown by IsEMPed arrive wrapped and are refused here like any other
                // throw.
                return false;
            }
            // The type pattern also rejects a null result.
            if (!(value is bool bit)) return false;
            emped = bit;
            return true;
        }

        /// <summary>
        /// Negative infinity marks that no probe is scheduled yet. Poll resets to it while probing
        /// is off.
        /// </summary>
        private static float _nextProbeAt = float.NegativeInfinity;
    }
}
