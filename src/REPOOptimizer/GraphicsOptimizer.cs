/*
 * Lowers Unity rendering cost in a way that can be undone. It snapshots QualitySettings and
 * render-pipeline values, overwrites them from OptimizerConfig, and switches off named
 * post-processing effects inside Volume and PostProcessVolume profiles. Apply runs ApplySettings
 * and then ScanVolumes. Restore writes the snapshots back and re-enables every effect it recorded.
 * Volume and pipeline types are reached only through reflection; lookups are made lazily and
 * retried on later calls, so the class still runs when those packages are absent. Optional Harmony
 * postfixes on each volume's OnEnable send newly enabled volumes through the static _instance into
 * the same per-volume path that the scene scan uses.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace REPOOptimizer
{
    /// <summary>
    /// Rendering-oriented optimization: URP/SRP settings, quality settings, and post-processing.
    /// </summary>
    internal sealed class GraphicsOptimizer
    {
        /// <summary>
        /// Includes non-public members, so the reflection lookups below also find private
        /// serialized fields such as m_RenderScale.
        /// </summary>
        private const BindingFlags InstanceFlags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        /// <summary>
        /// Both texture-limit properties are resolved once at type load; either can be null on a
        /// given Unity version, and GetTextureMipLimit and SetTextureMipLimit try this one first.
        /// </summary>
        private static readonly PropertyInfo GlobalTextureMipmapLimitProperty = typeof(QualitySettings).GetProperty("globalTextureMipmapLimit", BindingFlags.Public | BindingFlags.Static);
        private static readonly PropertyInfo MasterTextureLimitProperty = typeof(QualitySettings).GetProperty("masterTextureLimit", BindingFlags.Public | BindingFlags.Static);
        /// <summary>
        /// Set by each constructor call, so the static Harmony postfixes act on the most recently
        /// constructed optimizer; they do nothing while it is null.
        /// </summary>
        private static GraphicsOptimizer _instance;
        private readonly ManualLogSource _log;
        private readonly OptimizerConfig _config;
        private readonly Harmony _harmony;

        /// <summary>
        /// True between a successful CaptureQualitySettings and the next RestoreQualitySettings.
        /// This stops repeated ApplySettings calls from overwriting the saved originals with values
        /// that are already optimized.
        /// </summary>
        private bool _qualitySnapshotValid;

        private int _originalTextureMipLimit;
        private int _originalAntiAliasing;
        private AnisotropicFiltering _originalAnisotropicFiltering;
        private bool _originalSoftParticles;
        private float _originalLodBias;
        private int _originalMaximumLodLevel;
        private ShadowQuality _originalShadows;
        private float _originalShadowDistance;
        private int _originalShadowCascades;
        private bool _originalLodCrossFade;

        /// <summary>
        /// Holds the pipeline asset whose renderScale and MSAA values were captured. When the
        /// active asset changes, ApplyUrpSettings compares against this field, restores the old
        /// asset and then captures the new one.
        /// </summary>
        private RenderPipelineAsset _urpAsset;
        private bool _urpSettingsCaptured;
        private bool _hasRenderScale;
        private float _originalRenderScale;
        private bool _hasMsaa;
        private int _originalMsaa;

        private Type _volumeType;
        private Type _ppVolumeType;
        private MemberInfo _volumeProfileMember;
        private MemberInfo _volumeComponentsMember;
        private MemberInfo _ppVolumeProfileMember;
        private MemberInfo _ppSettingsMember;
        private MethodInfo _findObjectsByTypeMethod;
        private MethodInfo _findObjectsOfTypeMethod;

        /// <summary>
        /// Caches the "active" member lookup per effect type, including failed lookups stored as an
        /// invalid entry, so reflection runs once per type.
        /// </summary>
        private readonly Dictionary<Type, ActiveMember> _activeMemberCache = new Dictionary<Type, ActiveMember>();
        /// <summary>
        /// Effects this class switched off, keyed by Unity instance ID. Only the first sighting is
        /// stored, so a later scan cannot replace the recorded original state.
        /// </summary>
        private readonly Dictionary<int, EffectState> _urpEffectStates = new Dictionary<int, EffectState>();
        private readonly Dictionary<int, EffectState> _ppEffectStates = new Dictionary<int, EffectState>();

        private bool _volumePatchApplied;
        private bool _ppVolumePatchApplied;
        private bool _volumePatchFailureLogged;
        private bool _ppVolumePatchFailureLogged;
        private bool _urpMissingLogged;
        private bool _textureMipWarningLogged;

        /// <summary>
        /// Remembers one disabled effect and the active flag to write back on restore; the object
        /// reference lets RestoreEffectStates reach the component without searching again.
        /// </summary>
        private readonly struct EffectState
        {
            public readonly UnityEngine.Object Component;
            public readonly bool OriginalActive;

            public EffectState(UnityEngine.Object component, bool originalActive)
            {
                Component = component;
                OriginalActive = originalActive;
            }
        }

        /// <summary>
        /// Holds whichever bool member named "active" an effect type exposes. The property is
        /// preferred, and IsValid is false when neither a usable property nor a usable field
        /// exists.
        /// </summary>
        private struct ActiveMember
        {
            public PropertyInfo Property;
            public FieldInfo Field;

            public bool IsValid => Property != null || Field != null;
        }

        /// <summary>
        /// Raw config text last parsed; RefreshDisabledEffectNames compares against it so the name
        /// set is rebuilt only when the setting text changes.
        /// </summary>
        private string _lastDisabledEffectsRaw;
        private HashSet<string> _disabledEffectNames;
        /// <summary>
        /// Colour and exposure effects that are never disabled, even when listed in
        /// DisabledPostEffects. Matching ignores case.
        /// </summary>
        private readonly HashSet<string> _protectedEffectNames;

        public bool IsEnabled { get; set; } = true;

        /// <summary>Whether a URP/SRP asset was detected in the last ApplySettings call.</summary>
        public bool LastUrpFound { get; private set; }
        /// <summary>Whether renderScale was applied in the last settings pass.</summary>
        public bool LastRenderScaleApplied { get; private set; }
        /// <summary>Whether msaaSampleCount was applied in the last settings pass.</summary>
        public bool LastMsaaApplied { get; private set; }
        /// <summary>Number of URP/PP volumes examined in the last scan.</summary>
        public int LastVolumesScanned { get; private set; }
        /// <summary>Number of post effects disabled in the last scan.</summary>
        public int LastEffectsDisabled { get; private set; }

        public GraphicsOptimizer(ManualLogSource log, OptimizerConfig config, Harmony harmony)
        {
            _log = log ?? throw new ArgumentNullException(nameof(log));
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _harmony = harmony ?? throw new ArgumentNullException(nameof(harmony));
            // Publishes this object to the static postfixes before reflection setup, because
            // EnsureReflectionInitialized may install those patches.
            _instance = this;
            _lastDisabledEffectsRaw = config.DisabledPostEffects.Value;
            _disabledEffectNames = ParseNameSet(_lastDisabledEffectsRaw);
            _protectedEffectNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "ColorAdjustments",
                "Tonemapping",
                "LiftGammaGain",
                "WhiteBalance",
                "ColorGrading",
                "AutoExposure"
            };
            // Unlike the later calls in ApplySettings and ScanVolumes, this call is not wrapped in
            // try/catch, so an exception here escapes the constructor.
            EnsureReflectionInitialized();
        }

        public void Apply()
        {
            // Settings go first, and post-processing is scanned afterwards. ScanVolumes resets its
            // counters itself, so calling it alone is also valid.
            ApplySettings();
            ScanVolumes();
        }

        public void ApplySettings()
        {
            // Each stage sits in its own try/catch, so a failure in reflection setup, capture,
            // quality changes or pipeline changes does not stop the stages after it.
            try { EnsureReflectionInitialized(); }
            catch (Exception ex) { _log.LogWarning("[Rendering] Reflection initialization failed: " + ex.Message); }

            // The snapshot is taken only once per apply/restore cycle. A second Apply keeps the
            // first originals instead of saving already-changed values.
            if (!_qualitySnapshotValid)
            {
                try { CaptureQualitySettings(); }
                catch (Exception ex) { _log.LogWarning("[Rendering] Failed to capture QualitySettings: " + ex.Message); }
            }

            try { ApplyQualitySettings(); }
            catch (Exception ex) { _log.LogWarning("[Rendering] Failed to apply QualitySettings: " + ex.Message); }

            try { ApplyUrpSettings(); }
            catch (Exception ex) { _log.LogWarning("[Rendering] Failed to apply URP settings: " + ex.Message); }
        }

        public void Restore()
        {
            // Restoring is also split into independent try blocks. Each clears its own captured
            // state, so the next Apply captures fresh originals.
            try { RestoreQualitySettings(); }
            catch (Exception ex) { _log.LogWarning("[Rendering] Failed to restore QualitySettings: " + ex.Message); }

            try { RestoreUrpSettings(); }
            catch (Exception ex) { _log.LogWarning("[Rendering] Failed to restore URP settings: " + ex.Message); }

            try { RestoreVolumes(); }
            catch (Exception ex) { _log.LogWarning("[PostFX] Failed to restore post-processing: " + ex.Message); }

            // Clears the statistics so callers can see that nothing is applied after a restore.
            LastVolumesScanned = 0;
            LastEffectsDisabled = 0;
            LastRenderScaleApplied = false;
            LastMsaaApplied = false;
        }

        public void ScanVolumes()
        {
            // Counters are zeroed before the enabled check, so a disabled cleanup reports zero
            // volumes and zero effects rather than stale numbers.
            LastVolumesScanned = 0;
            LastEffectsDisabled = 0;
            if (!IsEnabled || !_config.EnablePostProcessingCleanup.Value)
            {
                return;
            }

            try
            {
                // Picks up any change to DisabledPostEffects and retries reflection lookups, such
                // as a volume type from an assembly that loaded after construction.
                RefreshDisabledEffectNames();
                EnsureReflectionInitialized();
            }
            catch (Exception ex)
            {
                _log.LogWarning("[PostFX] Reflection initialization failed: " + ex.Message);
                return;
            }

            try
            {
                if (_volumeType != null)
                {
                    ScanUrpVolumes();
                }

                if (_ppVolumeType != null)
                {
                    ScanPpVolumes();
                }
            }
            catch (Exception ex)
            {
                _log.LogWarning("[PostFX] Volume scan failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Every object found is counted in LastVolumesScanned, but effects are only changed when
        /// TryOptimizeVolume's own checks pass.
        /// </summary>
        private void ScanUrpVolumes()
        {
            UnityEngine.Object[] volumes = FindObjects(_volumeType);
            if (volumes == null)
            {
                return;
            }

            for (int i = 0; i < volumes.Length; i++)
            {
                UnityEngine.Object volume = volumes[i];
                if (volume == null)
                {
                    continue;
                }

                LastVolumesScanned++;
                TryOptimizeVolume(volume);
            }
        }

        /// <summary>
        /// Shared by the scene scan and the OnEnable postfix. The type check rejects any instance
        /// that is not a Volume, and failures are logged only when verbose logging is on.
        /// </summary>
        public void TryOptimizeVolume(object volume)
        {
            if (!IsEnabled || !_config.EnablePostProcessingCleanup.Value)
            {
                return;
            }

            if (volume == null || _volumeType == null || !_volumeType.IsInstanceOfType(volume))
            {
                return;
            }

            RefreshDisabledEffectNames();
            try
            {
                // profileRef is tried before profile by FindMember. A member that reads as null,
                // or that could not be read, ends processing for this volume.
                if (!TryGetMemberValue(volume, _volumeProfileMember, out object profile) || profile == null)
                {
                    return;
                }

                // The components value must be enumerable; anything else, including null, is
                // ignored without error.
                if (!TryGetMemberValue(profile, _volumeComponentsMember, out object components))
                {
                    return;
                }

                if (components is IEnumerable enumerable)
                {
                    OptimizeEffects(enumerable, _urpEffectStates, "URP");
                }
            }
            catch (Exception ex)
            {
                if (_config.VerboseLogging.Value)
                {
                    _log.LogWarning("[PostFX/URP] Failed to process volume: " + ex.Message);
                }
            }
        }

        private void ScanPpVolumes()
        {
            UnityEngine.Object[] volumes = FindObjects(_ppVolumeType);
            if (volumes == null)
            {
                return;
            }

            for (int i = 0; i < volumes.Length; i++)
            {
                UnityEngine.Object volume = volumes[i];
                if (volume == null)
                {
                    continue;
                }

                LastVolumesScanned++;
                TryOptimizePpVolume(volume);
            }
        }

        /// <summary>
        /// Mirrors TryOptimizeVolume for PostProcessVolume, reading the profile's "settings"
        /// collection instead of "components" and recording into _ppEffectStates.
        /// </summary>
        public void TryOptimizePpVolume(object volume)
        {
            if (!IsEnabled || !_config.EnablePostProcessingCleanup.Value)
            {
                return;
            }

            if (volume == null || _ppVolumeType == null || !_ppVolumeType.IsInstanceOfType(volume))
            {
                return;
            }

            RefreshDisabledEffectNames();
            try
            {
                if (!TryGetMemberValue(volume, _ppVolumeProfileMember, out object profile) || profile == null)
                {
                    return;
                }

                if (!TryGetMemberValue(profile, _ppSettingsMember, out object settings))
                {
                    return;
                }

                if (settings is IEnumerable enumerable)
                {
                    OptimizeEffects(enumerable, _ppEffectStates, "PPv2");
                }
            }
            catch (Exception ex)
            {
                if (_config.VerboseLogging.Value)
                {
                    _log.LogWarning("[PostFX/PPv2] Failed to process volume: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Effects are matched by their runtime type's short name, so a config entry of "Bloom"
        /// matches any type named Bloom regardless of namespace. Each candidate must pass every
        /// filter in order: it is a Unity object, it is not protected, it is listed, it has a
        /// usable active member, and it is currently active.
        /// </summary>
        private void OptimizeEffects(IEnumerable components, Dictionary<int, EffectState> states, string tag)
        {
            foreach (object component in components)
            {
                if (component == null)
                {
                    continue;
                }

                if (component is not UnityEngine.Object unityObject)
                {
                    continue;
                }

                string typeName = component.GetType().Name;
                // The protected check comes first, so a config value of "Bloom, Tonemapping"
                // disables only Bloom.
                if (_protectedEffectNames.Contains(typeName))
                {
                    continue;
                }

                if (!_disabledEffectNames.Contains(typeName))
                {
                    continue;
                }

                ActiveMember member = GetActiveMember(component.GetType());
                if (!member.IsValid)
                {
                    continue;
                }

                // Effects that are already inactive are never recorded. Restore therefore only
                // turns back on what this class turned off, and never disables something the game
                // had disabled.
                if (!GetActive(component, member))
                {
                    continue;
                }

                int instanceId = unityObject.GetInstanceID();
                // Recorded before SetActive and only when absent, so the stored original stays
                // true across repeated scans and postfix calls.
                if (!states.ContainsKey(instanceId))
                {
                    states.Add(instanceId, new EffectState(unityObject, true));
                }

                // LastEffectsDisabled counts each successful write, including writes made by
                // OnEnable postfixes after the last scan reset the counter.
                if (SetActive(component, member, false))
                {
                    LastEffectsDisabled++;
                    if (_config.VerboseLogging.Value)
                    {
                        _log.LogInfo("[PostFX/" + tag + "] Disabled " + typeName + " on " + unityObject.name);
                    }
                }
            }
        }

        private void RestoreVolumes()
        {
            RestoreEffectStates(_urpEffectStates);
            RestoreEffectStates(_ppEffectStates);
        }

        /// <summary>
        /// Effects whose Unity objects have been destroyed, for example by a scene unload, compare
        /// equal to null through Unity's overloaded equality and are skipped. The dictionary is
        /// then emptied, so the next scan starts with no records.
        /// </summary>
        private void RestoreEffectStates(Dictionary<int, EffectState> states)
        {
            foreach (KeyValuePair<int, EffectState> kvp in states)
            {
                EffectState state = kvp.Value;
                UnityEngine.Object unityObject = state.Component;
                if (unityObject == null)
                {
                    continue;
                }

                ActiveMember member = GetActiveMember(unityObject.GetType());
                if (!member.IsValid)
                {
                    continue;
                }

                SetActive(unityObject, member, state.OriginalActive);
            }

            states.Clear();
        }

        /// <summary>
        /// Every block runs only while its target is still unresolved or unpatched, so calling this
        /// repeatedly is cheap and retries whatever failed or was missing before.
        /// </summary>
        private void EnsureReflectionInitialized()
        {
            if (_volumeType == null)
            {
                _volumeType = FindType("UnityEngine.Rendering.Volume", "Unity.RenderPipelines.Core.Runtime");
                if (_volumeType != null)
                {
                    // The profile member's declared type is used to locate the collection member;
                    // if the profile member is missing, the collection member stays null and
                    // volumes of this type are skipped.
                    _volumeProfileMember = FindMember(_volumeType, "profileRef") ?? FindMember(_volumeType, "profile");
                    Type profileType = GetMemberType(_volumeProfileMember);
                    _volumeComponentsMember = profileType != null ? FindMember(profileType, "components") : null;
                }
            }

            if (_ppVolumeType == null)
            {
                _ppVolumeType = FindType("UnityEngine.Rendering.PostProcessing.PostProcessVolume", "Unity.Postprocessing.Runtime");
                if (_ppVolumeType != null)
                {
                    _ppVolumeProfileMember = FindMember(_ppVolumeType, "profileRef") ?? FindMember(_ppVolumeType, "profile");
                    Type profileType = GetMemberType(_ppVolumeProfileMember);
                    _ppSettingsMember = profileType != null ? FindMember(profileType, "settings") : null;
                }
            }

            // Patching is retried on every call until it succeeds, which allows
            // PatchVolumeOnEnable to be switched on after startup.
            if (_volumeType != null && !_volumePatchApplied)
            {
                TryPatchOnEnable(_volumeType, nameof(VolumeOnEnablePostfix), ref _volumePatchApplied, ref _volumePatchFailureLogged);
            }

            if (_ppVolumeType != null && !_ppVolumePatchApplied)
            {
                TryPatchOnEnable(_ppVolumeType, nameof(PpVolumeOnEnablePostfix), ref _ppVolumePatchApplied, ref _ppVolumePatchFailureLogged);
            }

            // Both find methods are looked up because either may be absent depending on the Unity
            // version; FindObjects tries FindObjectsByType first.
            if (_findObjectsByTypeMethod == null)
            {
                _findObjectsByTypeMethod = typeof(UnityEngine.Object).GetMethod(
                    "FindObjectsByType",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    new[] { typeof(Type), typeof(FindObjectsInactive), typeof(FindObjectsSortMode) },
                    null);
            }

            if (_findObjectsOfTypeMethod == null)
            {
                _findObjectsOfTypeMethod = typeof(UnityEngine.Object).GetMethod(
                    "FindObjectsOfType",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    new[] { typeof(Type), typeof(bool) },
                    null);
            }
        }

        /// <summary>
        /// The applied and failure-logged flags are passed by ref so one routine can serve both
        /// volume types with separate state. Returning early without setting applied, as with a
        /// disabled config or a missing OnEnable, means the attempt repeats on later calls.
        /// </summary>
        private void TryPatchOnEnable(Type type, string postfixName, ref bool applied, ref bool failureLogged)
        {
            if (applied || type == null)
            {
                return;
            }

            if (!_config.PatchVolumeOnEnable.Value)
            {
                return;
            }

            try
            {
                // Only a parameterless OnEnable declared or inherited with these flags is
                // accepted; without it, volumes are reached only through ScanVolumes.
                MethodInfo onEnable = type.GetMethod("OnEnable", InstanceFlags, null, Type.EmptyTypes, null);
                if (onEnable == null)
                {
                    _log.LogDebug("[PostFX] " + type.Name + ".OnEnable not found; scene scan will be used.");
                    return;
                }

                // The postfix is looked up by name among this class's private static methods,
                // matching the nameof values passed by EnsureReflectionInitialized.
                MethodInfo postfix = typeof(GraphicsOptimizer).GetMethod(
                    postfixName,
                    BindingFlags.NonPublic | BindingFlags.Static);
                if (postfix == null)
                {
                    return;
                }

                _harmony.Patch(onEnable, postfix: new HarmonyMethod(postfix));
                applied = true;
                _log.LogInfo("[PostFX] Harmony patch applied to " + type.FullName + ".OnEnable.");
            }
            catch (Exception ex)
            {
                // The first failure logs the full exception as a warning; retries after that are
                // logged at debug level with only the message.
                if (!failureLogged)
                {
                    failureLogged = true;
                    _log.LogWarning("[PostFX] Failed to patch " + type.FullName + ".OnEnable: " + ex);
                }
                else
                {
                    _log.LogDebug("[PostFX] Retry failed for " + type.FullName + ".OnEnable: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Harmony fills __instance with the volume whose OnEnable just ran. Exceptions are caught
        /// so that a fault here does not propagate out of the game's OnEnable.
        /// </summary>
        private static void VolumeOnEnablePostfix(object __instance)
        {
            try
            {
                _instance?.TryOptimizeVolume(__instance);
            }
            catch (Exception ex)
            {
                _instance?._log.LogWarning("[PostFX] Volume.OnEnable postfix failed: " + ex.Message);
            }
        }

        private static void PpVolumeOnEnablePostfix(object __instance)
        {
            try
            {
                _instance?.TryOptimizePpVolume(__instance);
            }
            catch (Exception ex)
            {
                _instance?._log.LogWarning("[PostFX] PostProcessVolume.OnEnable postfix failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Tries the assembly-qualified name first, then every loaded assembly. Exceptions from
        /// individual assemblies are swallowed, and null means the type is not loaded.
        /// </summary>
        private static Type FindType(string fullName, string assemblyName)
        {
            try
            {
                Type direct = Type.GetType(fullName + ", " + assemblyName, false);
                if (direct != null)
                {
                    return direct;
                }
            }
            catch { }

            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                try
                {
                    Type type = assemblies[i].GetType(fullName, false);
                    if (type != null)
                    {
                        return type;
                    }
                }
                catch { }
            }

            return null;
        }

        /// <summary>
        /// A property is preferred over a field with the same name, and both public and non-public
        /// instance members are accepted.
        /// </summary>
        private static MemberInfo FindMember(Type type, string name)
        {
            if (type == null)
            {
                return null;
            }

            PropertyInfo property = type.GetProperty(name, InstanceFlags);
            if (property != null)
            {
                return property;
            }

            return type.GetField(name, InstanceFlags);
        }

        private static Type GetMemberType(MemberInfo member)
        {
            if (member is PropertyInfo property)
            {
                return property.PropertyType;
            }

            if (member is FieldInfo field)
            {
                return field.FieldType;
            }

            return null;
        }

        /// <summary>
        /// Returns true even when the member's value is null; the return value only says whether
        /// the read succeeded, so callers test the value themselves.
        /// </summary>
        private static bool TryGetMemberValue(object target, MemberInfo member, out object value)
        {
            value = null;
            if (target == null || member == null)
            {
                return false;
            }

            try
            {
                if (member is PropertyInfo property)
                {
                    value = property.GetValue(target, null);
                    return true;
                }

                if (member is FieldInfo field)
                {
                    value = field.GetValue(target);
                    return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Only a readable and writable bool property counts. Failing that, a bool field named
        /// "active" is used. The result, valid or not, is cached for the type.
        /// </summary>
        private ActiveMember GetActiveMember(Type type)
        {
            if (type == null)
            {
                return default(ActiveMember);
            }

            if (_activeMemberCache.TryGetValue(type, out ActiveMember cached))
            {
                return cached;
            }

            ActiveMember member = default(ActiveMember);
            PropertyInfo prop = type.GetProperty("active", InstanceFlags);
            if (prop != null && prop.PropertyType == typeof(bool) && prop.CanRead && prop.CanWrite)
            {
                member.Property = prop;
            }
            else
            {
                FieldInfo field = type.GetField("active", InstanceFlags);
                if (field != null && field.FieldType == typeof(bool))
                {
                    member.Field = field;
                }
            }

            _activeMemberCache[type] = member;
            return member;
        }

        /// <summary>
        /// Any read failure counts as inactive, which makes OptimizeEffects skip the component
        /// rather than record it.
        /// </summary>
        private static bool GetActive(object component, ActiveMember member)
        {
            if (component == null)
            {
                return false;
            }

            try
            {
                if (member.Property != null)
                {
                    return (bool)member.Property.GetValue(component, null);
                }

                if (member.Field != null)
                {
                    return (bool)member.Field.GetValue(component);
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Returns true only when the write completed without throwing; OptimizeEffects uses this
        /// result to count disabled effects.
        /// </summary>
        private static bool SetActive(object component, ActiveMember member, bool value)
        {
            if (component == null)
            {
                return false;
            }

            try
            {
                if (member.Property != null)
                {
                    member.Property.SetValue(component, value, null);
                    return true;
                }

                if (member.Field != null)
                {
                    member.Field.SetValue(component, value);
                    return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Three fallbacks, each including inactive objects. FindObjectsByType is tried first, then
        /// FindObjectsOfType(type, true), then Resources.FindObjectsOfTypeAll. Each failure is
        /// logged at debug level and the next method is tried. The result is never null, and an
        /// empty array is returned when nothing works.
        /// </summary>
        private UnityEngine.Object[] FindObjects(Type type)
        {
            if (type == null)
            {
                return Array.Empty<UnityEngine.Object>();
            }

            try
            {
                if (_findObjectsByTypeMethod != null)
                {
                    object result = _findObjectsByTypeMethod.Invoke(null, new object[] { type, FindObjectsInactive.Include, FindObjectsSortMode.None });
                    if (result is UnityEngine.Object[] objects)
                    {
                        return objects;
                    }
                }
            }
            catch (Exception ex)
            {
                _log.LogDebug("[PostFX] FindObjectsByType failed: " + ex.Message);
            }

            try
            {
                if (_findObjectsOfTypeMethod != null)
                {
                    object result = _findObjectsOfTypeMethod.Invoke(null, new object[] { type, true });
                    if (result is UnityEngine.Object[] objects)
                    {
                        return objects;
                    }
                }
            }
            catch (Exception ex)
            {
                _log.LogDebug("[PostFX] FindObjectsOfType failed: " + ex.Message);
            }

            try
            {
                // This call also returns objects that are not in any scene, such as prefab assets.
                // The scene.IsValid() test below keeps only components whose GameObject lives in a
                // valid scene, and non-Component results are dropped.
                UnityEngine.Object[] all = Resources.FindObjectsOfTypeAll(type);
                if (all == null || all.Length == 0)
                {
                    return Array.Empty<UnityEngine.Object>();
                }

                List<UnityEngine.Object> filtered = new List<UnityEngine.Object>(all.Length);
                for (int i = 0; i < all.Length; i++)
                {
                    UnityEngine.Object obj = all[i];
                    if (obj == null)
                    {
                        continue;
                    }

                    if (obj is Component component)
                    {
                        if (component.gameObject.scene.IsValid())
                        {
                            filtered.Add(obj);
                        }
                    }
                }

                return filtered.ToArray();
            }
            catch (Exception ex)
            {
                _log.LogDebug("[PostFX] Resources fallback failed: " + ex.Message);
                return Array.Empty<UnityEngine.Object>();
            }
        }

        private void RefreshDisabledEffectNames()
        {
            string raw = _config.DisabledPostEffects.Value;
            // Ordinal comparison means any textual change, even in case or spacing, triggers a
            // re-parse.
            if (string.Equals(raw, _lastDisabledEffectsRaw, StringComparison.Ordinal))
            {
                return;
            }

            _lastDisabledEffectsRaw = raw;
            _disabledEffectNames = ParseNameSet(raw);
        }

        /// <summary>
        /// Splits on commas and semicolons, trims whitespace and drops empty entries into a
        /// case-insensitive set. For example, " Bloom;;vignette , " becomes {Bloom, vignette}, and
        /// Contains("Vignette") is then true. Null or empty input gives an empty set, which
        /// disables nothing.
        /// </summary>
        internal static HashSet<string> ParseNameSet(string value)
        {
            HashSet<string> set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(value))
            {
                return set;
            }

            string[] parts = value.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                string trimmed = parts[i].Trim();
                if (trimmed.Length > 0)
                {
                    set.Add(trimmed);
                }
            }

            return set;
        }

        /// <summary>
        /// The flag is set only after every value has been read, so a read that throws leaves no
        /// snapshot and RestoreQualitySettings then does nothing.
        /// </summary>
        private void CaptureQualitySettings()
        {
            _originalTextureMipLimit = GetTextureMipLimit();
            _originalAntiAliasing = QualitySettings.antiAliasing;
            _originalAnisotropicFiltering = QualitySettings.anisotropicFiltering;
            _originalSoftParticles = QualitySettings.softParticles;
            _originalLodBias = QualitySettings.lodBias;
            _originalMaximumLodLevel = QualitySettings.maximumLODLevel;
            _originalShadows = QualitySettings.shadows;
            _originalShadowDistance = QualitySettings.shadowDistance;
            _originalShadowCascades = QualitySettings.shadowCascades;
            _originalLodCrossFade = QualitySettings.enableLODCrossFade;
            _qualitySnapshotValid = true;
        }

        /// <summary>
        /// Each group applies only when its config switch is on; settings whose switches are off
        /// keep whatever value the game set.
        /// </summary>
        private void ApplyQualitySettings()
        {
            if (_config.EnableTextureMipLimit.Value)
            {
                SetTextureMipLimit(_config.TextureMipLimit.Value);
            }

            if (_config.DisableMsaa.Value)
            {
                // Zero turns off QualitySettings anti-aliasing. The same DisableMsaa switch also
                // drives the pipeline asset's sample count in ApplyUrpSettings.
                QualitySettings.antiAliasing = 0;
            }

            if (_config.DisableAnisotropicFiltering.Value)
            {
                QualitySettings.anisotropicFiltering = AnisotropicFiltering.Disable;
            }

            if (_config.DisableSoftParticles.Value)
            {
                QualitySettings.softParticles = false;
            }

            if (_config.EnableLodControl.Value)
            {
                QualitySettings.lodBias = _config.LodBias.Value;
                QualitySettings.maximumLODLevel = _config.MaximumLodLevel.Value;
            }

            // Shadows are turned off only when both light optimization and DisableLightShadows are
            // on. The shadow distance is applied whenever light optimization is on, and negatives
            // are clamped, so -5 becomes 0.
            if (_config.EnableLightOptimization.Value)
            {
                if (_config.DisableLightShadows.Value)
                {
                    QualitySettings.shadows = ShadowQuality.Disable;
                }

                QualitySettings.shadowDistance = Mathf.Max(0f, _config.ShadowDistance.Value);
            }

            if (_config.DisableShadowCascades.Value)
            {
                QualitySettings.shadowCascades = 0;
            }

            if (_config.DisableLodCrossFade.Value)
            {
                QualitySettings.enableLODCrossFade = false;
            }
        }

        /// <summary>
        /// All ten saved values are written back, including ones ApplyQualitySettings never
        /// changed. The flag is cleared so the next ApplySettings captures again.
        /// </summary>
        private void RestoreQualitySettings()
        {
            if (!_qualitySnapshotValid)
            {
                return;
            }

            SetTextureMipLimit(_originalTextureMipLimit);
            QualitySettings.antiAliasing = _originalAntiAliasing;
            QualitySettings.anisotropicFiltering = _originalAnisotropicFiltering;
            QualitySettings.softParticles = _originalSoftParticles;
            QualitySettings.lodBias = _originalLodBias;
            QualitySettings.maximumLODLevel = _originalMaximumLodLevel;
            QualitySettings.shadows = _originalShadows;
            QualitySettings.shadowDistance = _originalShadowDistance;
            QualitySettings.shadowCascades = _originalShadowCascades;
            QualitySettings.enableLODCrossFade = _originalLodCrossFade;
            _qualitySnapshotValid = false;
        }

        /// <summary>
        /// Uses the newer property when present and the older one otherwise. It returns 0 when
        /// neither exists or the read throws, so 0 is what restore writes back in that case.
        /// </summary>
        private int GetTextureMipLimit()
        {
            try
            {
                if (GlobalTextureMipmapLimitProperty != null)
                {
                    return (int)GlobalTextureMipmapLimitProperty.GetValue(null, null);
                }

                if (MasterTextureLimitProperty != null)
                {
                    return (int)MasterTextureLimitProperty.GetValue(null, null);
                }
            }
            catch (Exception ex)
            {
                // _textureMipWarningLogged is shared by reads and writes, so only one
                // texture-limit warning is ever logged for this instance.
                if (!_textureMipWarningLogged)
                {
                    _textureMipWarningLogged = true;
                    _log.LogWarning("[Rendering] Failed to read texture mip limit: " + ex.Message);
                }
            }

            return 0;
        }

        private void SetTextureMipLimit(int value)
        {
            try
            {
                if (GlobalTextureMipmapLimitProperty != null)
                {
                    GlobalTextureMipmapLimitProperty.SetValue(null, value, null);
                    return;
                }

                if (MasterTextureLimitProperty != null)
                {
                    MasterTextureLimitProperty.SetValue(null, value, null);
                    return;
                }
            }
            catch (Exception ex)
            {
                if (!_textureMipWarningLogged)
                {
                    _textureMipWarningLogged = true;
                    _log.LogWarning("[Rendering] Failed to set texture mip limit: " + ex.Message);
                }
                return;
            }

            // Reached only when neither property exists, because each successful branch returns
            // before this point.
            if (!_textureMipWarningLogged)
            {
                _textureMipWarningLogged = true;
                _log.LogWarning("[Rendering] Neither globalTextureMipmapLimit nor masterTextureLimit is available.");
            }
        }

        /// <summary>
        /// Uses the graphics-level pipeline first and falls back to the quality-level one. A null
        /// result is treated as the Built-in pipeline, and that case is logged once.
        /// </summary>
        private void ApplyUrpSettings()
        {
            RenderPipelineAsset pipeline = GraphicsSettings.currentRenderPipeline;
            if (pipeline == null)
            {
                pipeline = QualitySettings.renderPipeline;
            }

            LastUrpFound = pipeline != null;
            if (pipeline == null)
            {
                if (!_urpMissingLogged)
                {
                    _urpMissingLogged = true;
                    _log.LogInfo("[Rendering] No SRP asset detected (Built-in Render Pipeline?). URP renderScale/MSAA skipped.");
                }

                LastRenderScaleApplied = false;
                LastMsaaApplied = false;
                return;
            }

            // A new or changed asset first has the previous asset's originals written back. Its
            // own originals are captured before anything is changed, so values are never captured
            // twice without a restore in between.
            if (!_urpSettingsCaptured || _urpAsset != pipeline)
            {
                RestoreUrpSettings();
                _urpAsset = pipeline;
                _hasRenderScale = TryGetFloatMember(pipeline, "renderScale", "m_RenderScale", out _originalRenderScale);
                _hasMsaa = TryGetIntMember(pipeline, "msaaSampleCount", "m_MSAA", out _originalMsaa);
                _urpSettingsCaptured = true;
            }

            LastRenderScaleApplied = false;
            LastMsaaApplied = false;

            if (_config.EnableRenderScale.Value && _hasRenderScale)
            {
                // The configured scale is clamped to the range 0.5 to 1.0, so 0.3 becomes 0.5 and
                // 1.4 becomes 1.0.
                float desired = Mathf.Clamp(_config.RenderScale.Value, 0.5f, 1.0f);
                LastRenderScaleApplied = TrySetFloatMember(pipeline, "renderScale", "m_RenderScale", desired);
            }

            if (_config.DisableMsaa.Value && _hasMsaa)
            {
                // A sample count of 1 means one sample per pixel, which is no multisampling; this
                // differs from QualitySettings, where 0 turns anti-aliasing off.
                LastMsaaApplied = TrySetIntMember(pipeline, "msaaSampleCount", "m_MSAA", 1);
            }

            if (!_hasRenderScale && !_hasMsaa && _config.VerboseLogging.Value)
            {
                _log.LogInfo("[Rendering] SRP asset found, but renderScale/msaaSampleCount are not exposed: " + pipeline.GetType().FullName);
            }
        }

        /// <summary>
        /// Only members that were read successfully at capture are written back. All capture state
        /// is then cleared on every path, so the next ApplyUrpSettings captures again.
        /// </summary>
        private void RestoreUrpSettings()
        {
            if (!_urpSettingsCaptured || _urpAsset == null)
            {
                _urpSettingsCaptured = false;
                _urpAsset = null;
                _hasRenderScale = false;
                _hasMsaa = false;
                return;
            }

            if (_hasRenderScale)
            {
                TrySetFloatMember(_urpAsset, "renderScale", "m_RenderScale", _originalRenderScale);
            }

            if (_hasMsaa)
            {
                TrySetIntMember(_urpAsset, "msaaSampleCount", "m_MSAA", _originalMsaa);
            }

            _urpSettingsCaptured = false;
            _urpAsset = null;
            _hasRenderScale = false;
            _hasMsaa = false;
        }

        /// <summary>
        /// The property must be exactly float and readable. Otherwise the backing-field name is
        /// tried, then a field with the property's name. Any exception returns false, with value
        /// left at 0.
        /// </summary>
        private static bool TryGetFloatMember(object target, string propertyName, string fieldName, out float value)
        {
            value = 0f;
            if (target == null)
            {
                return false;
            }

            Type type = target.GetType();
            try
            {
                PropertyInfo prop = type.GetProperty(propertyName, InstanceFlags);
                if (prop != null && prop.PropertyType == typeof(float) && prop.CanRead)
                {
                    value = (float)prop.GetValue(target, null);
                    return true;
                }

                FieldInfo field = type.GetField(fieldName, InstanceFlags) ?? type.GetField(propertyName, InstanceFlags);
                if (field != null && field.FieldType == typeof(float))
                {
                    value = (float)field.GetValue(target);
                    return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Write counterpart of TryGetFloatMember, using the same property-then-field order; the
        /// property must be writable.
        /// </summary>
        private static bool TrySetFloatMember(object target, string propertyName, string fieldName, float value)
        {
            if (target == null)
            {
                return false;
            }

            Type type = target.GetType();
            try
            {
                PropertyInfo prop = type.GetProperty(propertyName, InstanceFlags);
                if (prop != null && prop.PropertyType == typeof(float) && prop.CanWrite)
                {
                    prop.SetValue(target, value, null);
                    return true;
                }

                FieldInfo field = type.GetField(fieldName, InstanceFlags) ?? type.GetField(propertyName, InstanceFlags);
                if (field != null && field.FieldType == typeof(float))
                {
                    field.SetValue(target, value);
                    return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Same lookup order as TryGetFloatMember, but it requires exact int types; the value is 0
        /// whenever it returns false.
        /// </summary>
        private static bool TryGetIntMember(object target, string propertyName, string fieldName, out int value)
        {
            value = 0;
            if (target == null)
            {
                return false;
            }

            Type type = target.GetType();
            try
            {
                PropertyInfo prop = type.GetProperty(propertyName, InstanceFlags);
                if (prop != null && prop.PropertyType == typeof(int) && prop.CanRead)
                {
                    value = (int)prop.GetValue(target, null);
                    return true;
                }

                FieldInfo field = type.GetField(fieldName, InstanceFlags) ?? type.GetField(propertyName, InstanceFlags);
                if (field != null && field.FieldType == typeof(int))
                {
                    value = (int)field.GetValue(target);
                    return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Int write counterpart. It returns true only when a matching member accepted the value
        /// without throwing.
        /// </summary>
        private static bool TrySetIntMember(object target, string propertyName, string fieldName, int value)
        {
            if (target == null)
            {
                return false;
            }

            Type type = target.GetType();
            try
            {
                PropertyInfo prop = type.GetProperty(propertyName, InstanceFlags);
                if (prop != null && prop.PropertyType == typeof(int) && prop.CanWrite)
                {
                    prop.SetValue(target, value, null);
                    return true;
                }

                FieldInfo field = type.GetField(fieldName, InstanceFlags) ?? type.GetField(propertyName, InstanceFlags);
                if (field != null && field.FieldType == typeof(int))
                {
                    field.SetValue(target, value);
                    return true;
                }
            }
            catch { }

            return false;
        }
    }
}
