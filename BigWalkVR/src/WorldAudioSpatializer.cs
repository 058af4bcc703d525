/*
 * Spatializes the game's sounds through Steam Audio only when they are set up inside chosen game
 * methods. Harmony prefixes and postfixes around prop state changes, pecks, collisions, cowbell
 * and radio feedback raise and lower a per-thread depth counter, and some also set the emitter
 * transform. When SetupAudioSource succeeds while the counter is non-zero, the source is attached
 * at that emitter. Otherwise, and whenever a source is reset, spatialization is disabled.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BigWalkVR;

internal static class WorldAudioSpatializer
{
	/// <summary>
	/// ThreadStatic gives each thread its own counters, so contexts on different threads do not
	/// mix.
	/// </summary>
	[ThreadStatic]
	private static int targetSoundDepth;
	[ThreadStatic]
	private static Transform targetSoundTransform;
	[ThreadStatic]
	private static int forcedTargetSoundDepth;

	internal static void Install(Harmony harmony)
	{
		harmony.Patch(AccessTools.Method(typeof(AudioSourceController), nameof(AudioSourceController.SetupAudioSource)),
			postfix: new HarmonyMethod(typeof(WorldAudioSpatializer), nameof(ConfigureSource)));
		harmony.Patch(AccessTools.Method(typeof(AudioSourceController), nameof(AudioSourceController.ResetAudioSource)),
			prefix: new HarmonyMethod(typeof(WorldAudioSpatializer), nameof(DisableSource)));
		PatchContext(harmony, typeof(Prop), "SetHeld", "SetDropped", "SetFixed", "SetLoose", "LocalUnpin", "OnChangePropHome");
		PatchContext(harmony, typeof(PeckEffectAudio), "Peck");
		harmony.Patch(AccessTools.Method(typeof(PeckEffectAudio), "PlayAction"),
			prefix: new HarmonyMethod(typeof(WorldAudioSpatializer), nameof(BeginActivationSound)),
			postfix: new HarmonyMethod(typeof(WorldAudioSpatializer), nameof(EndActivationSound)));
		PatchContext(harmony, typeof(CollisionSound), "OnCollisionEnter", "AudioLateUpdate");
		PatchContext(harmony, typeof(CollisionSoundBasic), "OnCollisionEnter");
		PatchCowbellContext(harmony, "OnChangePinOrHold", "PlayShakeSoundOnPeck", "PlayShakeSound", "PlayClangSound");
		PatchRadioFeedback(harmony, nameof(RadioVoiceAssigner.PlayFeedbackSound));
		PatchRadioFeedback(harmony, nameof(RadioVoiceAssigner.PlayFeedbackSimulSound));
	}

	internal static void BeginTargetSound() => targetSoundDepth++;

	internal static void EndTargetSound() => targetSoundDepth--;

	/// <summary>
	/// The previous emitter is passed through Harmony's __state and restored in the postfix, so
	/// nested contexts return to the outer emitter. targetTransform binds to the original's
	/// parameter by name.
	/// </summary>
	private static void BeginActivationSound(Transform targetTransform, out Transform __state)
	{
		__state = targetSoundTransform;
		targetSoundTransform = targetTransform;
		BeginTargetSound();
	}

	private static void EndActivationSound(Transform __state)
	{
		EndTargetSound();
		targetSoundTransform = __state;
	}

	/// <summary>
	/// Raising the forced depth lets radio feedback spatialize even when the source's spatial blend
	/// is zero.
	/// </summary>
	private static void BeginRadioFeedback(RadioVoiceAssigner __instance, out Transform __state)
	{
		__state = targetSoundTransform;
		targetSoundTransform = __instance.transform;
		forcedTargetSoundDepth++;
		BeginTargetSound();
	}

	private static void EndRadioFeedback(Transform __state)
	{
		EndTargetSound();
		forcedTargetSoundDepth--;
		targetSoundTransform = __state;
	}

	private static void PatchRadioFeedback(Harmony harmony, string methodName)
	{
		harmony.Patch(AccessTools.Method(typeof(RadioVoiceAssigner), methodName),
			prefix: new HarmonyMethod(typeof(WorldAudioSpatializer), nameof(BeginRadioFeedback)),
			postfix: new HarmonyMethod(typeof(WorldAudioSpatializer), nameof(EndRadioFeedback)));
	}

	private static void BeginCowbellSound(CowbellAudio __instance, out Transform __state)
	{
		__state = targetSoundTransform;
		targetSoundTransform = __instance.CowbellProp.transform;
		BeginTargetSound();
	}

	private static void EndCowbellSound(Transform __state)
	{
		EndTargetSound();
		targetSoundTransform = __state;
	}

	private static void PatchCowbellContext(Harmony harmony, params string[] methodNames)
	{
		foreach (string methodName in methodNames)
			harmony.Patch(AccessTools.Method(typeof(CowbellAudio), methodName),
				prefix: new HarmonyMethod(typeof(WorldAudioSpatializer), nameof(BeginCowbellSound)),
				postfix: new HarmonyMethod(typeof(WorldAudioSpatializer), nameof(EndCowbellSound)));
	}

	/// <summary>
	/// Patches every declared overload whose name matches. Names that match no method patch
	/// nothing.
	/// </summary>
	private static void PatchContext(Harmony harmony, System.Type type, params string[] methodNames)
	{
		foreach (MethodInfo method in AccessTools.GetDeclaredMethods(type))
			if (methodNames.Contains(method.Name))
				harmony.Patch(method,
					prefix: new HarmonyMethod(typeof(WorldAudioSpatializer), nameof(BeginTargetSound)),
					postfix: new HarmonyMethod(typeof(WorldAudioSpatializer), nameof(EndTargetSound)));
	}

	/// <summary>
	/// Example: at depth 0, the source is disabled. At depth 1 with no forced depth and a spatial
	/// blend of 0, it is also disabled. With a forced depth above 0, it is spatialized at the
	/// emitter whatever its blend.
	/// </summary>
	private static void ConfigureSource(AudioSourceController __instance, bool __result)
	{
		if (!__result)
			return;
		AudioSource source = __instance.AudioSource;
		if (targetSoundDepth == 0 || (forcedTargetSoundDepth == 0 && source.spatialBlend <= 0f))
		{
			SteamAudioRuntime.Disable(source);
			return;
		}
		Transform emitter = targetSoundTransform != null ? targetSoundTransform : source.transform;
		ConfigureSpatialSource(source, emitter);
	}

	private static void ConfigureSpatialSource(AudioSource source, Transform emitter)
	{
		Transform listener = AudioManager.Instance.ListenerController.Listener.transform;
		// The direction is the emitter's position in the listener's local space.
		SteamAudioRuntime.Attach(source, emitter).SetDirection(listener.InverseTransformPoint(emitter.position));
	}

	private static void DisableSource(AudioSourceController __instance)
	{
		SteamAudioRuntime.Disable(__instance.AudioSource);
	}
}
